/*
 * Records for user operations: the acting user's context, and a result with a status, an optional
 * error code and field, plus a typed value in the generic form.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

public sealed record UserActionContext(
    int UserId,
    UserRole Role,
    Guid WorkstationId);

public record UserOperationResult(
    UserOperationStatus Status,
    string? ErrorCode = null,
    string? Field = null);

public sealed record UserOperationResult<TValue>(
    UserOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? Field = null) : UserOperationResult(Status, ErrorCode, Field);
