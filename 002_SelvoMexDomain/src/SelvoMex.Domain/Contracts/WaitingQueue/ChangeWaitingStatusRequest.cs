/*
 * Immutable request that holds the single WaitingStatus value to switch to.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record ChangeWaitingStatusRequest(WaitingStatus NewStatus);
