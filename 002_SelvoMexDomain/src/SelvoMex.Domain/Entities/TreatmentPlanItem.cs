namespace SelvoMex.Domain.Entities;

/// <summary>Acte prévu dans un plan de traitement, avec son tarif prévu (DA) et, une fois fait, l'acte réalisé.</summary>
public class TreatmentPlanItem
{
    public int Id { get; set; }

    public int TreatmentPlanId { get; set; }

    public int DentalActId { get; set; }

    public DentalAct DentalAct { get; set; } = null!;

    public int? ToothNumber { get; set; }

    /// <summary>Tarif prévu en DA (copie du prix catalogue à la création).</summary>
    public decimal PlannedFee { get; set; }

    public int? TreatmentSessionId { get; set; }

    public TreatmentSession? TreatmentSession { get; set; }

    /// <summary>Acte réellement réalisé ; null tant que la ligne n'est pas faite.</summary>
    public int? PerformedActId { get; set; }

    public PerformedAct? PerformedAct { get; set; }
}
