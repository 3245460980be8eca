/*
 * Immutable settle request whose optional target list is null when the caller omits it.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record SettleWaitingQueueRequest(
    IReadOnlyList<SettleWaitingQueueTargetDto>? Targets = null);
