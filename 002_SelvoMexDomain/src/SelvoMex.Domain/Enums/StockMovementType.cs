namespace SelvoMex.Domain.Enums;

/// <summary>Direction of a stock movement.</summary>
public enum StockMovementType
{
    /// <summary>Goods in.</summary>
    In = 1,

    /// <summary>Goods out.</summary>
    Out = 2,

    /// <summary>Correction of the quantity.</summary>
    Adjustment = 3
}
