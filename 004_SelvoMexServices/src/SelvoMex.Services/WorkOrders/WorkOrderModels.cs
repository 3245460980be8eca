/*
 * Immutable records for work-order operations: who acts and from which workstation, an outcome
 * status with optional error details, and summaries of overdue orders.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.WorkOrders;

public sealed record WorkOrderActionContext(int UserId, UserRole Role, Guid WorkstationId);

public record WorkOrderOperationResult(
    WorkOrderOperationStatus Status,
    string? ErrorCode = null);

/// <summary>
/// Derives from the untyped result, so code can read Status and ErrorCode without knowing TValue.
/// </summary>
public sealed record WorkOrderOperationResult<TValue>(
    WorkOrderOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? ErrorArgument = null,
    string? ErrorArgument2 = null) : WorkOrderOperationResult(Status, ErrorCode);

public sealed record OverdueWorkOrder(
    int WorkOrderId,
    int PatientId,
    int LaboratoryId,
    DateOnly PromisedDate,
    int DaysOverdue);
