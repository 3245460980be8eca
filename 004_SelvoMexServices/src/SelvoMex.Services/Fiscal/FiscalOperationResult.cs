/*
 * Immutable record pairing a status with an optional value and optional error details.
 */
namespace SelvoMex.Services.Fiscal;

public sealed record FiscalOperationResult<TValue>(
    FiscalOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = default,
    string? Field = default,
    string? ErrorArgument = default);
