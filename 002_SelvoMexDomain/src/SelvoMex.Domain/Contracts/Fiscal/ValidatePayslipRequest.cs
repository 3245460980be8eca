namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Input for validating an employee's payslip of a given month.
/// </summary>
public sealed record ValidatePayslipRequest(int EmployeeId, int Year, int Month);
