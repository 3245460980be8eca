using SelvoMex.Domain.Abstractions;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Why the fiscal year cannot be closed right now. One reason can be missing
/// while others hold.
/// </summary>
public enum AnnualBlocker
{
    /// <summary>The practice carries no forecast amount (R-M10-103).</summary>
    ForecastMissing = 3,

    /// <summary>The year carries no annual tax figure to declare.</summary>
    NothingToDeclare = 2,

    /// <summary>The year is already closed (R-M10-108).</summary>
    YearNotClosed = 1
}
