namespace SelvoMex.Domain.Enums;

/// <summary>State of a notification.</summary>
public enum NotificationStatus
{
    /// <summary>Not read yet.</summary>
    Unread = 1,

    /// <summary>Read.</summary>
    Read = 2,

    /// <summary>Hidden for a while.</summary>
    Snoozed = 3,

    /// <summary>Dismissed.</summary>
    Dismissed = 4
}
