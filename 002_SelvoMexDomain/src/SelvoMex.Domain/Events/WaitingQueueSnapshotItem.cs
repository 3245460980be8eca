using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Une entrée de la file d'attente telle que <see cref="WaitingQueueChanged"/> la diffuse.</summary>
public sealed record WaitingQueueSnapshotItem(
    int EntryId,
    int PatientId,
    int TicketNumber,
    WaitingStatus WaitingStatus,
    int Rank,
    bool IsEmergency);
