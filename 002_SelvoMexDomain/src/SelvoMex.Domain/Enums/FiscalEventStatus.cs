namespace SelvoMex.Domain.Enums;

/// <summary>State of a fiscal calendar event.</summary>
public enum FiscalEventStatus
{
    /// <summary>Not yet due.</summary>
    Upcoming = 1,

    /// <summary>Done.</summary>
    Done = 2,

    /// <summary>Past due and not done.</summary>
    Overdue = 3,

    /// <summary>Not yet done (other name of <see cref="Upcoming"/>).</summary>
    Open = Upcoming,

    /// <summary>Done (other name of <see cref="Done"/>).</summary>
    Validated = Done
}
