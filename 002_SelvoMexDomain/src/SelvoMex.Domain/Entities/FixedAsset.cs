namespace SelvoMex.Domain.Entities;

/// <summary>
/// Immobilisation amortissable (plan linéaire), créée notamment depuis une dépense dépassant le seuil.
/// </summary>
public class FixedAsset
{
    public int Id { get; set; }

    public string Label { get; set; } = string.Empty;

    public DateOnly AcquisitionDate { get; set; }

    /// <summary>Valeur d'acquisition en dinars.</summary>
    public decimal AcquisitionValue { get; set; }

    /// <summary>Durée d'amortissement en années (1 à 50).</summary>
    public int DurationYears { get; set; }

    /// <summary>Date de cession ou de mise au rebut ; <c>null</c> tant que le bien est détenu.</summary>
    public DateOnly? DisposalDate { get; set; }

    public string? Notes { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
