using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Ordonnance émise pour un patient par un praticien (module M04).</summary>
public class Prescription
{
    public int Id { get; set; }

    /// <summary>Numéro annuel attribué par la séquence des ordonnances.</summary>
    public string Number { get; set; } = string.Empty;

    public int PatientId { get; set; }
    public Patient Patient { get; set; } = null!;

    public int PractitionerId { get; set; }
    public Practitioner Practitioner { get; set; } = null!;

    /// <summary>Consultation d'origine, facultative.</summary>
    public int? ConsultationId { get; set; }

    /// <summary>Date de prescription imprimée sur l'ordonnance.</summary>
    public DateOnly IssuedDate { get; set; }

    /// <summary>Poids du patient (kg) saisi pour le calcul des doses pédiatriques.</summary>
    public double? PatientWeightKg { get; set; }

    /// <summary>Langue d'impression.</summary>
    public Language Language { get; set; }

    public string? Notes { get; set; }

    /// <summary>Lignes de l'ordonnance, dans l'ordre <see cref="PrescriptionLine.DisplayOrder"/>.</summary>
    public List<PrescriptionLine> Lines { get; set; } = new();

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
