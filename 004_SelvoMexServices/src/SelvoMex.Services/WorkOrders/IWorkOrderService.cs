/*
 * Declares the work-order contract: listing with text, status and overdue filters, reading,
 * creating, updating, changing status, settling and deleting orders, plus managing laboratories.
 * Changes take a WorkOrderActionContext and answer with a WorkOrderOperationResult. Deletion
 * returns a result that carries no payload.
 */
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.WorkOrders;

public interface IWorkOrderService
{
    Task<WorkOrderListDto> GetListAsync(
        string? query = null,
        WorkOrderStatus? status = null,
        bool overdueOnly = false,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<WorkOrderDetailDto>> GetWorkOrderAsync(
        int workOrderId,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<WorkOrderDetailDto>> CreateAsync(
        SaveWorkOrderRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<WorkOrderDetailDto>> UpdateAsync(
        int workOrderId,
        SaveWorkOrderRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Status changes return their own ChangeWorkOrderStatusResultDto rather than the
    /// WorkOrderDetailDto that the other order changes return.
    /// </summary>
    Task<WorkOrderOperationResult<ChangeWorkOrderStatusResultDto>> ChangeStatusAsync(
        int workOrderId,
        ChangeWorkOrderStatusRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<WorkOrderDetailDto>> SettleAsync(
        int workOrderId,
        SettleWorkOrderRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult> DeleteAsync(
        int workOrderId,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// There is no delete call for laboratories; a laboratory is switched off and on through
    /// SetLaboratoryActiveAsync instead.
    /// </summary>
    Task<IReadOnlyList<LaboratoryDto>> GetLaboratoriesAsync(
        bool includeInactive = false,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<LaboratoryDto>> CreateLaboratoryAsync(
        SaveLaboratoryRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<LaboratoryDto>> UpdateLaboratoryAsync(
        int laboratoryId,
        SaveLaboratoryRequest request,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    Task<WorkOrderOperationResult<LaboratoryDto>> SetLaboratoryActiveAsync(
        int laboratoryId,
        bool isActive,
        WorkOrderActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no context and returns the flagged orders themselves as OverdueWorkOrder items, not a
    /// count.
    /// </summary>
    Task<IReadOnlyList<OverdueWorkOrder>> FlagOverdueAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Values start at 1, so a zero default is no member. ValidationError and Invalid are one value and
/// cannot be told apart once stored.
/// </summary>
public enum WorkOrderOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
    ValidationError = Invalid,
}

/// <summary>
/// All thirteen codes share one prefix and differ only in their final number.
/// </summary>
public static class WorkOrderErrorCodes
{
    public const string LaboratoryRequired = "ERR-M09-01";
    public const string WorkTypeRequired = "ERR-M09-02";
    public const string InvalidToothNumber = "ERR-M09-03";
    public const string PromisedBeforeSent = "ERR-M09-04";
    public const string TransitionNotAllowed = "ERR-M09-05";
    public const string AlreadySettled = "ERR-M09-06";
    public const string CancelReasonRequired = "ERR-M09-07";
    public const string ReworkNeedsNewDate = "ERR-M09-08";
    public const string CostNegative = "ERR-M09-09";
    public const string DeleteOnlyWhenDraft = "ERR-M09-10";
    public const string LaboratoryNameTaken = "ERR-M09-11";
    public const string SettlementNeedsCost = "ERR-M09-12";
    public const string SettlementNeedsReception = "ERR-M09-13";
}
