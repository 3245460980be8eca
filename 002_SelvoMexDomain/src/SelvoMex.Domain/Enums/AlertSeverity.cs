namespace SelvoMex.Domain.Enums;

/// <summary>Severity of an alert.</summary>
public enum AlertSeverity
{
    /// <summary>Calls for attention.</summary>
    Warning = 1,

    /// <summary>Calls for immediate action.</summary>
    Danger = 2,

    /// <summary>Critical (other name of <see cref="Danger"/>).</summary>
    Critical = Danger
}
