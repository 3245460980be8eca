using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Projection of a payslip for one employee and month.
/// All amount fields are integer cents (DZD × 100). <see cref="UsedFallbackScale"/>
/// tells whether the payslip was computed without a configured tax scale.
/// </summary>
public sealed record PayslipDto(
    int Id,
    int EmployeeId,
    string EmployeeName,
    int Year,
    int Month,
    long GrossCts,
    long CnasBaseCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgBaseCts,
    long IrgWithheldCts,
    long NetPayCts,
    PayslipStatus Status,
    bool UsedFallbackScale);
