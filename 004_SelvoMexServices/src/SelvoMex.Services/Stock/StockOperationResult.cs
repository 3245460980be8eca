namespace SelvoMex.Services.Stock;

/// <summary>Wynik operacji bez wartości zwracanej (np. Issue, Disposal).</summary>
/// <param name="ErrorCode">
/// Stabilny ASCII-kod błędu biznesowego dla UI, null dla
/// <see cref="StockOperationStatus.Success"/>.
/// </param>
public record StockOperationResult(StockOperationStatus Status, string? ErrorCode = null);

/// <summary>
/// Ujednolicony wynik operacji magazynu z wartością zwracaną.
/// </summary>
/// <param name="ErrorArgument">
/// Uzupełnienie <paramref name="ErrorCode"/> — np. kod odrzuconej pozycji.
/// </param>
public sealed record StockOperationResult<TValue>(
    StockOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? ErrorArgument = null)
    : StockOperationResult(Status, ErrorCode);
