namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>The menu's sections, in the order the practitioner works through a fiscal session.</summary>
public enum FiscalSection
{
    /// <summary>
    /// Starts at 1, so an unset FiscalSection (0) names no section.
    /// </summary>
    RevenueJournal = 1,
    Expenses = 2,
    Calendar = 3,
    Declarations = 4,
    Annual = 5
}
