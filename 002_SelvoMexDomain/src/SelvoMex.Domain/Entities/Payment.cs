using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Versement d'un patient (M06) ; une correction est une contre-passation (montant négatif), jamais une suppression.
/// </summary>
public class Payment
{
    public int Id { get; set; }

    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;

    /// <summary>Créance (compte patient) que le versement vient réduire.</summary>
    public int ReceivableId { get; set; }
    public Receivable Receivable { get; set; } = null!;

    /// <summary>Échéance du planning réglée par ce versement, le cas échéant.</summary>
    public int? InstallmentId { get; set; }
    public Installment? Installment { get; set; }

    /// <summary>Montant en dinars (jamais nul ; négatif pour une contre-passation).</summary>
    public decimal Amount { get; set; }

    public PaymentMethod Method { get; set; }

    /// <summary>Date et heure locales de l'encaissement.</summary>
    public DateTime PaidAt { get; set; }

    /// <summary>Versement d'origine quand celui-ci en est la contre-passation.</summary>
    public int? ReversalOfPaymentId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public int? CreatedByUserId { get; set; }
}
