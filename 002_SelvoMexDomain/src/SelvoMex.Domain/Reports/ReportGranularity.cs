namespace SelvoMex.Domain.Reports;

/// <summary>Time step in which a report groups its figures.</summary>
public enum ReportGranularity
{
    /// <summary>By day.</summary>
    Day = 1,

    /// <summary>By month.</summary>
    Month = 2,

    /// <summary>By quarter.</summary>
    Quarter = 3
}
