namespace SelvoMex.Domain.Enums;

/// <summary>Visual theme of the client.</summary>
public enum Theme
{
    /// <summary>Light theme.</summary>
    Light = 1,

    /// <summary>Dark theme.</summary>
    Dark = 2
}
