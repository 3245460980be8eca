namespace SelvoMex.Domain.Entities;

/// <summary>Acte réalisé lors d'une consultation ; honoraires et remise en DA.</summary>
public class PerformedAct
{
    public int Id { get; set; }

    public int ConsultationId { get; set; }

    public Consultation Consultation { get; set; } = null!;

    public int DentalActId { get; set; }

    public DentalAct DentalAct { get; set; } = null!;

    /// <summary>Dent traitée (numéro FDI) ; null pour un acte non ciblé.</summary>
    public int? ToothNumber { get; set; }

    /// <summary>Honoraires facturés en DA.</summary>
    public decimal Fee { get; set; }

    /// <summary>Remise accordée en DA.</summary>
    public decimal DiscountAmount { get; set; }

    /// <summary>Séance du plan de traitement dans laquelle l'acte a été fait.</summary>
    public int? TreatmentSessionId { get; set; }

    public TreatmentSession? TreatmentSession { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public int? CreatedByUserId { get; set; }
}
