namespace SelvoMex.Domain.Contracts.Reminders;

/// <summary>
/// Live state of a reminder, computed at each read rather than persisted (R-M09-020).
/// These are the lines the morning screen shows, "Imminente" / "À venir" / "En retard".
/// </summary>
public enum ReminderState
{
    /// <summary>Not yet within the lead window (R-M09-011).</summary>
    Upcoming = 1,

    /// <summary>Within [due date − lead window, due date]; inclusive both ends (R-M09-011).</summary>
    DueSoon = 2,

    /// <summary>Past its due date; crossed between reads, which is why refreshing is required.</summary>
    Overdue = 3,

    /// <summary>Stays in its state while the underlying fact still holds (R-M09-010, R-M09-019).</summary>
    Done = 4
}

/// <summary>
/// How long a snooze hides a reminder. Offering named durations rather than a
/// free text box is what keeps the values meaningful when the UI is read months later.
/// </summary>
public enum SnoozeDuration
{
    /// <summary>"1 h".</summary>
    OneHour = 1,

    /// <summary>"4 h".</summary>
    FourHours = 2,

    /// <summary>"24 h".</summary>
    OneDay = 3,

    /// <summary>"7 d".</summary>
    SevenDays = 4,

    /// <summary>"7 d" (other name of <see cref="SevenDays"/>).</summary>
    OneWeek = SevenDays
}
