namespace SelvoMex.Domain.Enums;

/// <summary>State of a patient in the waiting room.</summary>
public enum WaitingStatus
{
    /// <summary>Waiting.</summary>
    Waiting = 1,

    /// <summary>Called in.</summary>
    Called = 2,

    /// <summary>In consultation.</summary>
    InConsultation = 3,

    /// <summary>Seen.</summary>
    Done = 4,

    /// <summary>Removed from the list.</summary>
    Removed = 5,

    /// <summary>In the chair (other name of <see cref="InConsultation"/>).</summary>
    InTreatment = InConsultation,

    /// <summary>Left without being seen (other name of <see cref="Removed"/>).</summary>
    Left = Removed
}
