/*
 * Immutable snapshot of one date's queue: its settings, current entries and history, a read-only
 * flag, the server's local time and a separate waiting count.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record WaitingQueueDayDto(
    DateOnly Date,
    bool IsReadOnly,
    DateTime ServerNowLocal,
    WaitingQueueSettingsDto Settings,
    IReadOnlyList<WaitingQueueEntryDto> Entries,
    IReadOnlyList<WaitingQueueEntryDto> History,
    int WaitingCount);
