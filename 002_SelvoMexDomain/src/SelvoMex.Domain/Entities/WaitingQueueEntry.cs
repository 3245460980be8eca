using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Passage d'un patient en salle d'attente pour une journée donnée.</summary>
public class WaitingQueueEntry
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    /// <summary>Journée de la file.</summary>
    public DateOnly EntryDate { get; set; }

    /// <summary>Heure d'arrivée (heure locale).</summary>
    public DateTime ArrivalAt { get; set; }

    public WaitingStatus Status { get; set; }

    public bool IsEmergency { get; set; }

    /// <summary>Ordre de passage dans la journée.</summary>
    public int Rank { get; set; }

    /// <summary>Numéro de ticket du jour (0 = non attribué).</summary>
    public int TicketNumber { get; set; }

    public DateTime? CalledAt { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? DoneAt { get; set; }

    public int? AppointmentId { get; set; }

    public Appointment? Appointment { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
