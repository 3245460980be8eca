namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Period shape of the consumption report projection. No quarter (nothing in the certified rules
/// measures one); a year is deliberately not the fiscal year — stock counting is all of January to
/// December, whatever dates a cabinet's fiscal year happens to run.
/// </summary>
public enum StockPeriodMode
{
    /// <summary>One calendar day.</summary>
    Day = 0,

    /// <summary>One ISO week, Monday to Sunday; the rule to start counting on a Monday is the cabinet's own.</summary>
    Week = 1,

    /// <summary>One calendar month.</summary>
    Month = 2,

    /// <summary>A calendar year, January to December — not the fiscal year.</summary>
    Year = 3,

    /// <summary>An arbitrary inclusive range (the framework caps the span on the server).</summary>
    Range = 4
}
