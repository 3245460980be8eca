namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Visual weight of a dashboard fiscal reminder, low to high (close to the Expenses pressure ladder,
/// with a third step for already-late deadlines). Ratatouille #3: the card back has a RIGHT side too.
/// </summary>
public enum FiscalDeadlineSeverity
{
    /// <summary>Factual, no pressure: the practitioner's personal check, a position-verification fallback.</summary>
    Neutral = 0,

    /// <summary>Worth tracking soon: a declaration not paid on time accrues 5% + 1.125%/month.</summary>
    Warning = 1,

    /// <summary>Already late, or deadline computed but unpublished: a general tax MAY apply.</summary>
    Danger = 2
}
