namespace SelvoMex.Domain.Reports;

/// <summary>Section of the reports screen a report belongs to.</summary>
public enum ReportSection
{
    /// <summary>Finance.</summary>
    Finance = 1,

    /// <summary>Activity.</summary>
    Activity = 2,

    /// <summary>Logistics.</summary>
    Logistics = 3
}
