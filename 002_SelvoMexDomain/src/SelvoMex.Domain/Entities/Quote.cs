namespace SelvoMex.Domain.Entities;

/// <summary>
/// Devis d'un plan de traitement, numéroté et versionné.
/// </summary>
public class Quote
{
    public int Id { get; set; }

    public string Number { get; set; } = string.Empty;

    /// <summary>Révision du devis (1 pour la première émission).</summary>
    public int Version { get; set; }

    public DateOnly IssuedDate { get; set; }

    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;

    public int? TreatmentPlanId { get; set; }
    public TreatmentPlan? TreatmentPlan { get; set; }

    /// <summary>Total du devis, en dinars.</summary>
    public decimal TotalAmount { get; set; }

    public ICollection<QuoteLine> Lines { get; set; } = new List<QuoteLine>();
}
