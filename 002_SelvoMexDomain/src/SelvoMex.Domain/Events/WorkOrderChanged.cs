using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Publié quand un bon de laboratoire est créé, modifié, change d'état, est réglé ou supprimé.</summary>
public sealed record WorkOrderChanged(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int WorkOrderId,
    WorkOrderStatus Status) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
