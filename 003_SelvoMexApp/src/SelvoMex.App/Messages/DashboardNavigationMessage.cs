namespace SelvoMex.App.Messages;

/// <summary>
/// Section the shell is asked to move to from the dashboard.
/// </summary>
public enum DashboardTarget
{
    /// <summary>
    /// Values start at 1, so a default zero never names a target.
    /// </summary>
    Patients = 1,
    WaitingRoom = 2,
    Agenda = 3,
    Debtors = 4,
}

/// <summary>
/// Fiscal ledger the shell is asked to move to. It lives apart from <see cref="DashboardTarget"/>
/// because it targets a ledger rather than a patient worklist: either the outgoing expenses or
/// the incoming payments.
/// </summary>
public enum FiscalTarget
{
    /// <summary>
    /// Here too, zero matches no ledger.
    /// </summary>
    Expenses = 1,
    Payments = 2,
}
