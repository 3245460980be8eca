/*
 * Generic record pairing an operation status with an optional value and error code.
 */
namespace SelvoMex.Services.Billing;

public sealed record BillingOperationResult<TValue>(
    BillingOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null);
