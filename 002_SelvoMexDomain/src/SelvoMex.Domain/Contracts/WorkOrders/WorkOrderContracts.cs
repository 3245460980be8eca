/*
 * Defines immutable request and result records for creating work orders that tie a patient to a
 * laboratory, changing a work order's status, settling an amount against it and saving laboratory
 * details.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WorkOrders;

public sealed record SaveWorkOrderRequest(
    int PatientId,
    int LaboratoryId,
    int? TreatmentSessionId,
    string WorkType,
    string? Material,
    string? Shade,
    string? TeethFdi,
    DateOnly? ImpressionDate,
    DateOnly? PromisedDate,
    long CostCts,
    string? Notes);

public sealed record ChangeWorkOrderStatusRequest(
    WorkOrderStatus TargetStatus,
    DateOnly? SentAt,
    DateOnly? PromisedDate,
    string? CancelReason);

/// <summary>
/// Placement is nullable, so callers must handle a status change that yields no placement proposal.
/// </summary>
public sealed record ChangeWorkOrderStatusResultDto(
    WorkOrderDetailDto Detail,
    WorkOrderPlacementProposalDto? Placement,
    bool TryInAppointmentSuggested);

public sealed record SettleWorkOrderRequest(long AmountCts);

public sealed record SaveLaboratoryRequest(
    string Name,
    string? Phone,
    string? Address,
    string? Notes);
