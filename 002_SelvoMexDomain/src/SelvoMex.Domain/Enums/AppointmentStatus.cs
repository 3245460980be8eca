namespace SelvoMex.Domain.Enums;

/// <summary>Status of an appointment.</summary>
public enum AppointmentStatus
{
    /// <summary>Booked, not yet confirmed.</summary>
    Planned = 1,

    /// <summary>Confirmed by the patient.</summary>
    Confirmed = 2,

    /// <summary>The patient came.</summary>
    Honored = 3,

    /// <summary>The patient did not come.</summary>
    NoShow = 4,

    /// <summary>Cancelled.</summary>
    Cancelled = 5,

    /// <summary>Booked (other name of <see cref="Planned"/>).</summary>
    Scheduled = Planned,

    /// <summary>The patient came (other name of <see cref="Honored"/>).</summary>
    Completed = Honored,

    /// <summary>The patient arrived (other name of <see cref="Honored"/>).</summary>
    Arrived = Honored
}
