namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Every figure the payslip shows, in minor units (integer cents).
/// </summary>
public readonly record struct PayslipAmounts(
    long GrossCts,
    long CnasBaseCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgBaseCts,
    long IrgWithheldCts,
    long NetPayCts);
