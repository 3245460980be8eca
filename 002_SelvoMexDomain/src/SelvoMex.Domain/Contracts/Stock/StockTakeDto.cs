using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Stock;

/// <summary>One line of a stock take: theoretical vs. counted stock, with the signed difference.</summary>
/// <param name="CountedQty">Null while the line hasn't been counted yet.</param>
/// <param name="DifferenceValueCts">Difference × <c>StockItem.PriceCts</c> — informational only (ADR-012).</param>
public sealed record StockTakeLineDto(
    int Id,
    int StockItemId,
    string ItemName,
    string Unit,
    double TheoreticalQty,
    double? CountedQty,
    double? Difference,
    long? DifferenceValueCts);

/// <summary>
/// A stock take with its lines plus summary figures that travel with the lines, so callers need not
/// recompute them.
/// </summary>
public sealed record StockTakeDto(
    int Id,
    DateOnly TakeDate,
    StockTakeStatus Status,
    string? Notes,
    IReadOnlyList<StockTakeLineDto> Lines,
    int CountedLineCount,
    int DifferenceCount,
    long DifferenceValueCts);

/// <summary>
/// Notes defaults to null, so a take can be started without any notes.
/// </summary>
public sealed record StartStockTakeRequest(string? Notes = null);

/// <summary>Counted value for one line — persisted via the generic stock-take edit endpoint (ADR-006).</summary>
public sealed record StockTakeCountDto(int LineId, double? CountedQty);

/// <summary>
/// Counts for several lines in one request, each entry naming its line by LineId.
/// </summary>
public sealed record SaveStockTakeCountsRequest(IReadOnlyList<StockTakeCountDto> Counts);
