/*
 * Immutable request that lists entry ids in the order the queue should take.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record ReorderWaitingQueueRequest(
    IReadOnlyList<int> OrderedEntryIds);
