namespace SelvoMex.Domain.Reports;

/// <summary>Error codes raised by the reports module.</summary>
public static class ReportErrorCodes
{
    /// <summary>The period ends before it starts.</summary>
    public const string PeriodInverted = "ERR-M14-01";

    /// <summary>The period is wider than allowed.</summary>
    public const string PeriodTooWide = "ERR-M14-02";

    /// <summary>The export could not be produced.</summary>
    public const string ExportFailed = "ERR-M14-03";

    /// <summary>The user may not open this report.</summary>
    public const string ReportForbidden = "ERR-M14-04";
}
