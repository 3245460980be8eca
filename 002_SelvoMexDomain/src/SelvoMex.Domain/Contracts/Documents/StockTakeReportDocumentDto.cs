/*
 * Immutable records carry a stock take's date, status, notes, per-item lines, and summary counts
 * and totals.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// CountedLineCount, DifferenceCount and TotalDifferenceValueCts are stored as given; this record
/// does not derive them from Lines.
/// </summary>
public sealed record StockTakeReportDocumentDto(
    int StockTakeId,
    DateOnly TakeDate,
    StockTakeStatus Status,
    string? Notes,
    IReadOnlyList<StockTakeReportLineDto> Lines,
    int CountedLineCount,
    int DifferenceCount,
    long TotalDifferenceValueCts,
    DateOnly IssuedOn);

/// <summary>
/// DifferenceValueCts is a nullable long, so a line can have no value for its difference.
/// </summary>
public sealed record StockTakeReportLineDto(
    string ItemName,
    string Unit,
    double TheoreticalQty,
    double CountedQty,
    double Difference,
    long? DifferenceValueCts);
