namespace SelvoMex.Domain.Enums;

/// <summary>What started a backup.</summary>
public enum BackupTrigger
{
    /// <summary>Started by a user.</summary>
    Manual = 1,

    /// <summary>Started by the schedule.</summary>
    Scheduled = 2,

    /// <summary>Started after the cash register was closed.</summary>
    AfterCashClosure = 3,

    /// <summary>Started when the service shut down.</summary>
    ServiceShutdown = 4,

    /// <summary>Started when a user logged in (skipped once a backup succeeded that day).</summary>
    Login = 5,

    /// <summary>Started when the application closed (skipped once a backup succeeded that day).</summary>
    Exit = 6
}
