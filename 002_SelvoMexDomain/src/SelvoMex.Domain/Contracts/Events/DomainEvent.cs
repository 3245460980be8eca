namespace SelvoMex.Domain.Events;

/// <summary>
/// How an appointment changed, as carried by the events pushed to the workstations.
/// </summary>
public enum AppointmentChangeType
{
    /// <summary>A new appointment was saved.</summary>
    Created = 1,

    /// <summary>An existing appointment's fields changed without a status move.</summary>
    Updated = 2,

    /// <summary>The appointment was cancelled (arch-decisions ADR-8).</summary>
    Cancelled = 3,

    /// <summary>The appointment moved through its status workflow (R-M01-161).</summary>
    StatusChanged = 4
}
