namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// No-show analysis per practitioner over a date range, with the honored
/// and no-show totals of the current and the previous period.
/// </summary>
public sealed record NoShowReportDto(
    IReadOnlyList<NoShowRowDto> Rows,
    int HonoredCount,
    int NoShowCount,
    int PreviousHonoredCount,
    int PreviousNoShowCount);
