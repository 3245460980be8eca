using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>Published when the administrative workstation finishes cash closure.</summary>
public sealed record CashClosureCompleted(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    DateOnly ClosureDate,
    decimal TotalAmount,
    int LineCount) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
