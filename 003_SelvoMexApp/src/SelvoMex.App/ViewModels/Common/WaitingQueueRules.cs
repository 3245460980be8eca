using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

namespace SelvoMex.App.ViewModels.Common;

/// <summary>
/// Counts waiting-queue entries that are still pending — entries in
/// <see cref="WaitingStatus.Waiting"/> and <see cref="WaitingStatus.InConsultation"/>.
/// </summary>
internal static class WaitingQueueRules
{
    /// <summary>
    /// Entries in consultation still count as pending; keep both overloads on the same status set
    /// so snapshot and DTO counts agree.
    /// </summary>
    internal static int CountWaiting(IEnumerable<WaitingQueueSnapshotItem> entries) =>
        entries.Count(e => e.WaitingStatus is WaitingStatus.Waiting or WaitingStatus.InConsultation);

    internal static int CountWaiting(IEnumerable<WaitingQueueEntryDto> entries) =>
        entries.Count(e => e.Status is WaitingStatus.Waiting or WaitingStatus.InConsultation);
}
