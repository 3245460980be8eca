using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Document imprimable émis (ordonnance, ticket, certificat...), rejouable en duplicata.</summary>
public class PrintableDocument
{
    public int Id { get; set; }

    public DocumentType Type { get; set; }

    /// <summary>Numéro du document ; <c>null</c> pour les types non numérotés (unique par type sinon).</summary>
    public string? Number { get; set; }

    /// <summary>Patient destinataire, s'il y en a un.</summary>
    public int? PatientId { get; set; }

    /// <summary>Nom de l'entité source (ex. « Prescription »).</summary>
    public string SourceEntityType { get; set; } = string.Empty;

    /// <summary>Identifiant de l'entité source.</summary>
    public int? SourceEntityId { get; set; }

    public Language Language { get; set; }

    /// <summary>Paramètres d'émission sérialisés en JSON, rejoués à la réimpression.</summary>
    public string? PayloadJson { get; set; }

    /// <summary>Chemin relatif du PDF archivé, <c>null</c> tant qu'aucune copie n'est stockée.</summary>
    public string? FilePath { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
