namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// One row of the CNAS monthly recap — employer + employee contributions
/// summed per employee, together with the payslip count, gross pay and
/// withheld income tax. All amounts are integer cents.
/// </summary>
public sealed record SocialRecapLineDto(
    int EmployeeId,
    string EmployeeName,
    string SocialSecurityNumber,
    int PayslipCount,
    long GrossCts,
    long CnasBaseCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgWithheldCts);
