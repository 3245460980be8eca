namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Input payload used to create or update a salaried employee.
/// All monetary fields are expressed in cents (DZD × 100).
/// </summary>
public sealed record SaveEmployeeRequest(
    string LastName,
    string FirstName,
    string Position,
    string? SocialSecurityNumber,
    DateOnly? HireDate,
    long PostSalaryCts,
    long AllowancesCts);
