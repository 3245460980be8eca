namespace SelvoMex.Domain.Entities;

/// <summary>Consultation (séance au fauteuil) d'un patient et ses actes réalisés.</summary>
public class Consultation
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    public DateOnly Date { get; set; }

    public int PractitionerId { get; set; }

    public Practitioner Practitioner { get; set; } = null!;

    /// <summary>Motif de consultation.</summary>
    public string? Reason { get; set; }

    /// <summary>Dent causale (numéro FDI), le cas échéant.</summary>
    public int? CausalToothNumber { get; set; }

    public string? Observation { get; set; }

    /// <summary>Passage en salle d'attente à l'origine de la consultation.</summary>
    public int? WaitingQueueEntryId { get; set; }

    public WaitingQueueEntry? WaitingQueueEntry { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public int? CreatedByUserId { get; set; }

    public DateTime? UpdatedAtUtc { get; set; }

    public int? UpdatedByUserId { get; set; }

    public ICollection<PerformedAct> PerformedActs { get; set; } = new List<PerformedAct>();
}
