namespace SelvoMex.Domain.Reports;

/// <summary>Identifies one of the available reports.</summary>
public enum ReportCode
{
    /// <summary>Report 01.</summary>
    Rpt01 = 1,

    /// <summary>Report 02.</summary>
    Rpt02 = 2,

    /// <summary>Report 03.</summary>
    Rpt03 = 3,

    /// <summary>Report 04.</summary>
    Rpt04 = 4,

    /// <summary>Report 05.</summary>
    Rpt05 = 5,

    /// <summary>Report 06.</summary>
    Rpt06 = 6,

    /// <summary>Report 07.</summary>
    Rpt07 = 7,

    /// <summary>Report 08.</summary>
    Rpt08 = 8,

    /// <summary>Report 09.</summary>
    Rpt09 = 9,

    /// <summary>Report 10.</summary>
    Rpt10 = 10
}
