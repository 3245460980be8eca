/*
 * Result shapes for payment operations: a status with an optional error code, and a generic
 * variant that adds a value, an error argument and a warning.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Payments;

public sealed record PaymentActionContext(
    int UserId,
    UserRole Role,
    System.Guid WorkstationId
);

public record PaymentOperationResult(
    PaymentOperationStatus Status,
    string? ErrorCode = null
);

public sealed record PaymentOperationResult<TValue>(
    PaymentOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? ErrorArgument = null,
    string? Warning = null
) : PaymentOperationResult(Status, ErrorCode);
