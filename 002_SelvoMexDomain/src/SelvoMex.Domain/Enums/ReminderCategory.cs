namespace SelvoMex.Domain.Enums;

/// <summary>Subject of a reminder.</summary>
public enum ReminderCategory
{
    /// <summary>Insurance.</summary>
    Insurance = 1,

    /// <summary>Appointment.</summary>
    Appointment = 2,

    /// <summary>Tax.</summary>
    Tax = 3,

    /// <summary>Laboratory.</summary>
    Laboratory = 4,

    /// <summary>Anything else.</summary>
    Other = 5
}
