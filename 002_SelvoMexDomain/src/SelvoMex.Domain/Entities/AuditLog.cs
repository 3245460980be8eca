namespace SelvoMex.Domain.Entities;

/// <summary>
/// Ligne du journal d'audit : action d'un utilisateur sur une entité, avec états avant/après.
/// </summary>
public class AuditLog
{
    public int Id { get; set; }

    /// <summary>Type de l'entité concernée (nom de la classe, ex. <c>User</c>).</summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>Identifiant de l'entité, en texte (id, code affiché ou identifiant saisi).</summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>Action tracée (ex. <c>Login</c>, <c>Create</c>, <c>Retry</c>).</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>État JSON avant l'action, s'il y a lieu.</summary>
    public string? BeforeJson { get; set; }

    /// <summary>État JSON après l'action, s'il y a lieu.</summary>
    public string? AfterJson { get; set; }

    /// <summary>Auteur ; <c>null</c> pour un compte inconnu ou une action système.</summary>
    public int? UserId { get; set; }

    /// <summary>Poste de travail d'origine ; <c>null</c> pour une action système.</summary>
    public string? WorkstationId { get; set; }

    public DateTime OccurredAtUtc { get; set; }
}
