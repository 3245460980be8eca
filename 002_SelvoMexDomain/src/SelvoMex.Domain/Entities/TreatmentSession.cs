namespace SelvoMex.Domain.Entities;

/// <summary>Séance planifiée d'un plan de traitement, éventuellement liée à un rendez-vous.</summary>
public class TreatmentSession
{
    public int Id { get; set; }

    public int TreatmentPlanId { get; set; }

    public TreatmentPlan? TreatmentPlan { get; set; }

    /// <summary>Rang de la séance dans le plan (1, 2, …).</summary>
    public int SequenceNumber { get; set; }

    public string Label { get; set; } = string.Empty;

    public bool IsDone { get; set; }

    public int? AppointmentId { get; set; }

    public Appointment? Appointment { get; set; }
}
