using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Published by the reception workstation when a patient is called to a counter.</summary>
public sealed record PatientCall(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int WaitingQueueEntryId,
    int PatientId,
    int TicketNumber) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
