namespace SelvoMex.Domain.Enums;

/// <summary>State of a stock take.</summary>
public enum StockTakeStatus
{
    /// <summary>In progress.</summary>
    Draft = 1,

    /// <summary>Validated.</summary>
    Validated = 2,

    /// <summary>Cancelled.</summary>
    Cancelled = 3
}
