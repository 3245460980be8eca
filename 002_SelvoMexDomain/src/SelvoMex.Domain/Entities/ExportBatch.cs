using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Trace d'un export fiscal produit (append-only).
/// </summary>
public class ExportBatch
{
    public int Id { get; set; }
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }
    public ExportFormat Format { get; set; }

    /// <summary>Chemin du fichier produit.</summary>
    public string FilePath { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }
}
