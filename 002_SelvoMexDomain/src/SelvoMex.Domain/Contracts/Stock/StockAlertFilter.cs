namespace SelvoMex.Domain.Contracts.Stock;

/// <summary>
/// Which slice of alerted items a list read returns.
/// </summary>
public enum StockAlertFilter
{
    /// <summary>Every active article, alerted or not.</summary>
    All = 0,

    /// <summary>Current stock at or below its reorder threshold (R-M03-012).</summary>
    Low = 1,

    /// <summary>Current stock not positive — recalled on every list (R-M11-034).</summary>
    OutOfStock = 2,

    /// <summary>Lots past their use date — action-enabling, so it survives refresh loss (R-NFR-20).</summary>
    Expired = 3,

    /// <summary>Lots inside the configured warning window (R-M11-031).</summary>
    ExpiringSoon = 4
}
