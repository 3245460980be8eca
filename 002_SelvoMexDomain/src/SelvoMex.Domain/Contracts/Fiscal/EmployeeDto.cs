namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Employé tel que renvoyé par l'API (BKL501). Les montants sont en <b>centimes</b>
/// (entiers signés) : <paramref name="PostSalaryCts"/> = salaire de base du poste,
/// <paramref name="AllowancesCts"/> = rémunérations accessoires pour la paie.
/// <paramref name="SocialSecurityNumber"/> est le numéro de sécurité sociale de l'employé.
/// </summary>
public sealed record EmployeeDto(
    int Id,
    string LastName,
    string FirstName,
    string Position,
    string? SocialSecurityNumber,
    DateOnly HireDate,
    long PostSalaryCts,
    long AllowancesCts,
    bool IsActive);
