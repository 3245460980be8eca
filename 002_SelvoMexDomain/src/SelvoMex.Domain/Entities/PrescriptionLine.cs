namespace SelvoMex.Domain.Entities;

/// <summary>Ligne d'ordonnance : médicament du référentiel ou saisie libre.</summary>
public class PrescriptionLine
{
    public int Id { get; set; }

    public int PrescriptionId { get; set; }

    /// <summary>Médicament du référentiel ; <c>null</c> pour une ligne en texte libre.</summary>
    public int? MedicationId { get; set; }
    public Medication? Medication { get; set; }

    /// <summary>Libellé saisi librement quand aucun médicament n'est choisi.</summary>
    public string? FreeText { get; set; }

    /// <summary>Posologie (texte imprimé).</summary>
    public string Dosage { get; set; } = string.Empty;

    /// <summary>Durée du traitement en jours, facultative.</summary>
    public int? DurationDays { get; set; }

    /// <summary>Rang d'affichage, à partir de 1.</summary>
    public int DisplayOrder { get; set; }
}
