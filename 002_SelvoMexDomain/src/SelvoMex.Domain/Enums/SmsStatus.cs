namespace SelvoMex.Domain.Enums;

/// <summary>State of a queued SMS.</summary>
public enum SmsStatus
{
    /// <summary>Waiting to be sent.</summary>
    Queued = 1,

    /// <summary>Sent.</summary>
    Sent = 2,

    /// <summary>Sending failed.</summary>
    Failed = 3,

    /// <summary>Cancelled before sending.</summary>
    Cancelled = 4
}
