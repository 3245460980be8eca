namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Most-billed acts over a date window, with the top and total billed
/// amounts and the total count.
/// </summary>
public sealed record TopActsReportDto(
    IReadOnlyList<TopActRowDto> Rows,
    long TopBilledCts,
    long TotalBilledCts,
    int TotalCount);
