namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Patient act mix report: the rows plus totals (count and billed CTS)
/// and the male / female / child counts.
/// </summary>
public sealed record ActMixReportDto(
    IReadOnlyList<ActMixRowDto> Rows,
    int TotalCount,
    long TotalBilledCts,
    int MaleCount,
    int FemaleCount,
    int ChildCount);
