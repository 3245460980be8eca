/*
 * Pairs one entry id with the WaitingStatus that entry should settle to.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record SettleWaitingQueueTargetDto(
    int EntryId,
    WaitingStatus TargetStatus);
