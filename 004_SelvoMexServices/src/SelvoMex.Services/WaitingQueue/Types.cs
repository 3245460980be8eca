/*
 * Immutable records describe who acts on a waiting queue from which workstation, and an
 * operation's outcome, optionally with a typed value.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.WaitingQueue;

public sealed record WaitingQueueActionContext(
    int UserId,
    UserRole Role,
    Guid WorkstationId,
    WorkstationRole WorkstationRole);

public record WaitingQueueOperationResult(
    WaitingQueueOperationStatus Status,
    string? ErrorCode = null);

/// <summary>
/// Passes Status and ErrorCode to the base record, so callers can read any result's status without
/// knowing TValue.
/// </summary>
public sealed record WaitingQueueOperationResult<TValue>(
    WaitingQueueOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null) : WaitingQueueOperationResult(Status, ErrorCode);
