using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Plan de traitement d'un patient : actes prévus et séances.</summary>
public class TreatmentPlan
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    public string Label { get; set; } = string.Empty;

    public TreatmentPlanStatus Status { get; set; }

    /// <summary>Date du consentement éclairé du patient.</summary>
    public DateTime? ConsentAtUtc { get; set; }

    /// <summary>Utilisateur ayant recueilli le consentement.</summary>
    public int? ConsentByUserId { get; set; }

    public User? ConsentByUser { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public ICollection<TreatmentPlanItem> Items { get; set; } = new List<TreatmentPlanItem>();

    public ICollection<TreatmentSession> Sessions { get; set; } = new List<TreatmentSession>();
}
