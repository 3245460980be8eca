using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>État d'une dent à un instant donné (odontogramme, historique en ajout seul).</summary>
public class ToothRecord
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    /// <summary>Numéro de dent FDI (11–48, 51–85).</summary>
    public int FdiNumber { get; set; }

    public ToothState State { get; set; }

    public int? ConsultationId { get; set; }

    public Consultation? Consultation { get; set; }

    /// <summary>Horodatage local (heure cabinet) du relevé.</summary>
    public DateTime RecordedAt { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public int? CreatedByUserId { get; set; }
}
