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
    Other = 5,

    /// <summary>Tax (other name of <see cref="Tax"/>).</summary>
    Fiscal = Tax,

    /// <summary>Administrative formality.</summary>
    Administrative = 6,

    /// <summary>Appointment (other name of <see cref="Appointment"/>).</summary>
    RendezVous = Appointment,

    /// <summary>Manual task (other name of <see cref="Other"/>).</summary>
    TacheManuelle = Other,

    /// <summary>Upcoming tax deadline (other name of <see cref="Tax"/>).</summary>
    EcheanceAVenir = Tax,

    /// <summary>Private reminder, seen by the administrator and the accountant only.</summary>
    Private = 7,

    /// <summary>Stock lot reaching its expiry date.</summary>
    StockExpiry = 8
}
