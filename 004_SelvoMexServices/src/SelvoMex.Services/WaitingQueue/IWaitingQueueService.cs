/*
 * Declares the waiting-queue contract for a day's list of entries: reading a day, adding an entry,
 * calling it, changing its status or emergency flag, reordering and settling. Each change except
 * CompleteFromConsultationAsync takes a WaitingQueueActionContext. Those changes return a
 * WaitingQueueOperationResult holding a whole WaitingQueueDayDto rather than a single entry.
 */
using SelvoMex.Domain.Contracts.WaitingQueue;

namespace SelvoMex.Services.WaitingQueue;

public interface IWaitingQueueService
{
    /// <summary>
    /// entryDate is nullable; a call with null leaves the choice of day to the implementation.
    /// </summary>
    Task<WaitingQueueDayDto> GetDayAsync(
        DateOnly? entryDate,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> AddAsync(
        AddWaitingQueueEntryRequest request,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> CallAsync(
        int entryId,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> ChangeStatusAsync(
        int entryId,
        ChangeWaitingStatusRequest request,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> ChangeEmergencyAsync(
        int entryId,
        ChangeWaitingEmergencyRequest request,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> ReorderAsync(
        ReorderWaitingQueueRequest request,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    Task<WaitingQueueOperationResult<WaitingQueueDayDto>> SettleAsync(
        SettleWaitingQueueRequest request,
        WaitingQueueActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other changes, this one takes the user and workstation ids directly instead of an
    /// action context. It returns a bare Task, so no status or error code can come back from it.
    /// </summary>
    Task CompleteFromConsultationAsync(
        int waitingQueueEntryId,
        int patientId,
        int userId,
        Guid workstationId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values start at 1, so a zero default is no member; ValidationError is the same value as Invalid.
/// </summary>
public enum WaitingQueueOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
    ValidationError = Invalid,
}

public static class WaitingQueueErrorCodes
{
    public const string PatientRequired = "ERR-M03-01";
    public const string AlreadyInQueue = "ERR-M03-02";
    public const string CallOutsideWaiting = "ERR-M03-03";
    public const string RemoveWhileInConsultation = "ERR-M03-04";
    public const string CompleteOutsideConsultation = "ERR-M03-05";
    public const string PatientDeleted = "ERR-M03-06";
    public const string EmergencyPriorityViolated = "ERR-M03-07";
}
