/*
 * Carries an optional typed value and error argument, while status and error code pass to the base
 * record.
 */
namespace SelvoMex.Services.Revenues;

public sealed record RevenueOperationResult<TValue>(
    RevenueOperationStatus Status, TValue? Value = default, string? ErrorCode = null,
    string? ErrorArgument = null)
    : RevenueOperationResult(Status, ErrorCode);
