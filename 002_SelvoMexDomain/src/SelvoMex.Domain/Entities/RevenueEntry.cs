using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Ligne du livre-journal des recettes (M07), append-only : la correction est une contre-passation.
/// </summary>
public class RevenueEntry
{
    public int Id { get; set; }

    /// <summary>Date comptable de la recette.</summary>
    public DateOnly EntryDate { get; set; }

    /// <summary>Montant en dinars (jamais nul ; négatif pour une contre-passation).</summary>
    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    public string Label { get; set; } = string.Empty;

    public int? PatientId { get; set; }
    public Patient? Patient { get; set; }

    /// <summary>Praticien crédité ; <c>null</c> si non attribuable.</summary>
    public int? PractitionerId { get; set; }
    public Practitioner? Practitioner { get; set; }

    /// <summary>Versement à l'origine de la recette ; <c>null</c> pour une saisie manuelle.</summary>
    public int? PaymentId { get; set; }
    public Payment? Payment { get; set; }

    /// <summary>Taux de TVA applicable à la date ; <c>null</c> si le cabinet n'est pas assujetti.</summary>
    public double? VatRate { get; set; }

    /// <summary>Recette d'origine quand celle-ci en est la contre-passation.</summary>
    public int? ReversalOfRevenueEntryId { get; set; }

    /// <summary>Verrouillée par une clôture de caisse ou par le verrou fiscal mensuel.</summary>
    public bool IsLocked { get; set; }

    /// <summary>Clôture de caisse qui porte la ligne (implique <see cref="IsLocked"/>).</summary>
    public int? CashClosureId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
