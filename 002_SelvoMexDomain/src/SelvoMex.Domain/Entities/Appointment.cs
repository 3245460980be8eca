using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Rendez-vous d'agenda d'un patient avec un praticien (heures locales du cabinet).</summary>
public class Appointment
{
    public int Id { get; set; }

    public int PatientId { get; set; }

    public Patient Patient { get; set; } = null!;

    public int PractitionerId { get; set; }

    public Practitioner Practitioner { get; set; } = null!;

    /// <summary>Début, heure locale du cabinet.</summary>
    public DateTime StartAt { get; set; }

    /// <summary>Fin, heure locale du cabinet.</summary>
    public DateTime EndAt { get; set; }

    public string? Reason { get; set; }

    public AppointmentStatus Status { get; set; }

    /// <summary>Le patient accepte le rappel SMS la veille.</summary>
    public bool ReminderOptIn { get; set; }

    public string? CancelReason { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
