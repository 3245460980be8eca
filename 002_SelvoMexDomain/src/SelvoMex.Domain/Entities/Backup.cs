using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Exécution d'une sauvegarde de la base (M17), réussie ou non.
/// </summary>
public class Backup
{
    public int Id { get; set; }
    public DateTime StartedAtUtc { get; set; }

    /// <summary>Fin de l'exécution ; <c>null</c> tant qu'elle est en cours.</summary>
    public DateTime? FinishedAtUtc { get; set; }

    public bool Success { get; set; }
    public BackupTrigger TriggeredBy { get; set; }

    /// <summary>Chemin de l'archive chiffrée locale (vide tant qu'elle n'est pas produite).</summary>
    public string LocalPath { get; set; } = string.Empty;

    /// <summary>Chemin de la copie externe ; <c>null</c> si aucune copie n'a été faite.</summary>
    public string? ExternalPath { get; set; }

    /// <summary>Taille de l'archive en octets.</summary>
    public int? SizeBytes { get; set; }

    /// <summary>Empreinte SHA-256 de l'archive.</summary>
    public string? Sha256 { get; set; }

    public string? ErrorMessage { get; set; }
}
