using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Bon de travail envoyé à un laboratoire de prothèse (M09), suivi de l'envoi à la pose.
/// </summary>
public class WorkOrder
{
    public int Id { get; set; }

    /// <summary>Numéro annuel du bon (séquence par année).</summary>
    public string Number { get; set; } = string.Empty;

    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;

    public int LaboratoryId { get; set; }
    public Laboratory Laboratory { get; set; } = null!;

    /// <summary>Séance de soins à l'origine du bon, le cas échéant.</summary>
    public int? TreatmentSessionId { get; set; }

    /// <summary>Nature du travail demandé (couronne, bridge…).</summary>
    public string WorkType { get; set; } = string.Empty;

    public string? Material { get; set; }

    /// <summary>Teinte.</summary>
    public string? Shade { get; set; }

    /// <summary>Dents concernées, numéros FDI séparés par des virgules.</summary>
    public string? TeethFdi { get; set; }

    public DateOnly? ImpressionDate { get; set; }

    /// <summary>Date de retour promise par le laboratoire.</summary>
    public DateOnly PromisedDate { get; set; }

    /// <summary>Coût du travail en dinars.</summary>
    public decimal Cost { get; set; }

    public string? Notes { get; set; }
    public WorkOrderStatus Status { get; set; }
    public DateOnly? SentAt { get; set; }
    public DateOnly? ReceivedAt { get; set; }
    public DateOnly? PlacedAt { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>Dépense de laboratoire qui règle le bon ; <c>null</c> tant qu'il n'est pas réglé.</summary>
    public int? ExpenseEntryId { get; set; }
    public ExpenseEntry? ExpenseEntry { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
