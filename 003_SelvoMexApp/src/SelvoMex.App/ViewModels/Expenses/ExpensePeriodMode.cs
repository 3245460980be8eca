namespace SelvoMex.App.ViewModels.Expenses;

/// <summary>
/// Period shape of the expense report projection. Like the stock view there is no rung below a day
/// (expense math has nothing to say about shifts), but up there the CABINET's own rules apply: ISO
/// weeks split by month like the revenue calendar, programme years run Oct-Sep like the fiscal year.
/// </summary>
public enum ExpensePeriodMode
{
    /// <summary>One calendar day.</summary>
    Day = 0,

    /// <summary>A calendar month, weeks broken down (each ISO week split by month).</summary>
    Month = 1,

    /// <summary>An arbitrary inclusive range (the framework caps the span on the server).</summary>
    Range = 2
}
