namespace SelvoMex.Domain.Reports;

/// <summary>Ready-made report periods.</summary>
public enum ReportPeriodPreset
{
    /// <summary>Today.</summary>
    Today = 1,

    /// <summary>The last seven days.</summary>
    LastSevenDays = 2,

    /// <summary>The current month.</summary>
    CurrentMonth = 3,

    /// <summary>The previous month.</summary>
    PreviousMonth = 4,

    /// <summary>The current quarter.</summary>
    CurrentQuarter = 5,

    /// <summary>The current year.</summary>
    CurrentYear = 6,

    /// <summary>A period chosen by the user.</summary>
    Custom = 7
}
