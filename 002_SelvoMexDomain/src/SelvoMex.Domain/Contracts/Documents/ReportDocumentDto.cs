/*
 * Immutable records carry a tabular report's title, period, filter labels, column headers, rows of
 * cells, a totals row and the page orientation.
 */
namespace SelvoMex.Domain.Contracts.Documents;

public sealed record ReportDocumentDto(
    string ReportCode,
    string Title,
    string PeriodLabel,
    DateOnly PeriodFrom,
    DateOnly PeriodTo,
    IReadOnlyList<string> FilterLabels,
    IReadOnlyList<string> ColumnHeaders,
    IReadOnlyList<IReadOnlyList<ReportCellDto>> Rows,
    IReadOnlyList<ReportCellDto> TotalCells,
    DateOnly IssuedOn,
    bool IsLandscape);

/// <summary>
/// Only Text is required; IsNumeric defaults to false and Value to null when they are left out.
/// </summary>
public sealed record ReportCellDto(string Text, bool IsNumeric = false, decimal? Value = null);
