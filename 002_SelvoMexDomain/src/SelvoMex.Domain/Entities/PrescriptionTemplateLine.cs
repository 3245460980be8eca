namespace SelvoMex.Domain.Entities;

/// <summary>Ligne d'une ordonnance type.</summary>
public class PrescriptionTemplateLine
{
    public int Id { get; set; }

    public int PrescriptionTemplateId { get; set; }

    /// <summary>Médicament du référentiel ; <c>null</c> pour une ligne en texte libre.</summary>
    public int? MedicationId { get; set; }
    public Medication? Medication { get; set; }

    public string? FreeText { get; set; }

    /// <summary>Posologie proposée.</summary>
    public string Dosage { get; set; } = string.Empty;

    public int? DurationDays { get; set; }

    /// <summary>Rang d'affichage, à partir de 1.</summary>
    public int DisplayOrder { get; set; }
}
