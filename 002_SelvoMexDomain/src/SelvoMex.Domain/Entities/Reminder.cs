using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Rappel à échéance (M12), manuel ou généré automatiquement (RDV, péremption de stock…).
/// </summary>
public class Reminder
{
    public int Id { get; set; }
    public ReminderCategory Category { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateOnly DueDate { get; set; }

    /// <summary>Préavis en jours avant l'échéance.</summary>
    public int LeadDays { get; set; }

    public bool IsDone { get; set; }

    /// <summary>Rappel actif (pris en compte par le balayage).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Type de l'entité liée (ex. <c>Appointment</c>, <c>StockItem</c>) ; <c>null</c> pour un rappel manuel.</summary>
    public string? LinkedEntityType { get; set; }

    public int? LinkedEntityId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
