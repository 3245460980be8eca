using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Image d'un patient (radiographie, photo) stockée sur disque ; suppression logique.</summary>
public class PatientImage
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    public ImageType Type { get; set; }

    /// <summary>Date de prise de vue.</summary>
    public DateOnly CapturedDate { get; set; }

    public int? ToothNumber { get; set; }

    public int? ConsultationId { get; set; }

    public Consultation? Consultation { get; set; }

    /// <summary>Chemin du fichier original, relatif au répertoire de stockage.</summary>
    public string FilePath { get; set; } = string.Empty;

    /// <summary>Chemin relatif de la vignette PNG ; null si non générée.</summary>
    public string? ThumbnailPath { get; set; }

    public string ContentType { get; set; } = string.Empty;

    public int SizeBytes { get; set; }

    /// <summary>Empreinte SHA-256 (hexadécimal) du fichier, pour la détection des doublons.</summary>
    public string? Sha256 { get; set; }

    public string? Notes { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
