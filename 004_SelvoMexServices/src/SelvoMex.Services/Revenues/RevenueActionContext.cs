using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Revenues;

/// <summary>
/// Contexte de l'acteur d'une opération sur les revenus : utilisateur, rôle et poste.
/// </summary>
public sealed record RevenueActionContext(int UserId, UserRole Role, Guid WorkstationId);
