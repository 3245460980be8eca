using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Échéance du calendrier fiscal, générée depuis une règle d'échéance ou saisie manuellement.
/// </summary>
public class FiscalEvent
{
    public int Id { get; set; }

    /// <summary>Règle d'origine ; <c>null</c> pour une échéance manuelle.</summary>
    public int? DeadlineRuleId { get; set; }
    public DeadlineRule? DeadlineRule { get; set; }

    public string Title { get; set; } = string.Empty;
    public DateOnly DueDate { get; set; }

    /// <summary>Préavis en jours avant l'échéance.</summary>
    public int LeadDays { get; set; }

    public FiscalEventStatus Status { get; set; }
}
