namespace SelvoMex.Domain.Entities;

/// <summary>Pièce jointe (justificatif) rattachée à une entité propriétaire, ex. une dépense.</summary>
public class Attachment
{
    public int Id { get; set; }

    /// <summary>Type de l'entité propriétaire (ex. « ExpenseEntry »).</summary>
    public string OwnerEntityType { get; set; } = string.Empty;

    /// <summary>Identifiant de l'entité propriétaire.</summary>
    public int OwnerEntityId { get; set; }

    /// <summary>Nom de fichier affiché (assaini).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Chemin relatif de stockage.</summary>
    public string FilePath { get; set; } = string.Empty;

    public string MimeType { get; set; } = string.Empty;

    public int SizeBytes { get; set; }

    /// <summary>Empreinte SHA-256 (hexadécimal) du contenu.</summary>
    public string Sha256 { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
