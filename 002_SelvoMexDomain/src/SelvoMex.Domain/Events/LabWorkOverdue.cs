using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Published when a contract lab misses the promised delivery date.</summary>
public sealed record LabWorkOverdue(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int WorkOrderId,
    int PatientId,
    int LaboratoryId,
    DateOnly PromisedDate,
    int DaysOverdue) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
