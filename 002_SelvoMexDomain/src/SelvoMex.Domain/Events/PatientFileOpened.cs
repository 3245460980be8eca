using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Published when the receptionist opens a patient's file and establishes next destination.</summary>
public sealed record PatientFileOpened(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int PatientId,
    WorkstationRole TargetRole) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
