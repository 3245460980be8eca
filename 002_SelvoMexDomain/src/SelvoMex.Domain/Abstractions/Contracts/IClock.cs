namespace SelvoMex.Domain.Abstractions;

/// <summary>Time source, injectable to keep time-dependent logic testable.</summary>
public interface IClock
{
    /// <summary>Current Coordinated Universal Time.</summary>
    DateTime UtcNow { get; }

    /// <summary>Current local time at the workstation.</summary>
    DateTime LocalNow { get; }

    /// <summary>Today's date in the workstation's local time.</summary>
    DateOnly Today { get; }
}
