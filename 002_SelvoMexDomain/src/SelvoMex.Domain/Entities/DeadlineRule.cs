using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Gabarit d'échéance réglementaire à partir duquel le calendrier fiscal est généré.
/// </summary>
public class DeadlineRule
{
    public int Id { get; set; }

    /// <summary>Code stable de la règle (ex. <c>G50_MONTHLY</c>).</summary>
    public string Code { get; set; } = string.Empty;

    public string LabelFr { get; set; } = string.Empty;
    public string LabelAr { get; set; } = string.Empty;
    public DeadlinePeriodicity Periodicity { get; set; }

    /// <summary>Jour d'échéance dans le mois (1 à 31).</summary>
    public int Day { get; set; }

    /// <summary>Mois d'échéance d'une règle annuelle ; <c>null</c> sinon.</summary>
    public int? Month { get; set; }

    /// <summary>Régime concerné ; <c>null</c> si la règle vaut pour tous les régimes.</summary>
    public TaxRegime? ApplicableRegime { get; set; }

    /// <summary>Préavis par défaut, en jours, des échéances générées.</summary>
    public int DefaultLeadDays { get; set; }
}
