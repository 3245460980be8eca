using System;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Base shape shared by every message traveling over the clinic message bus.
/// Concrete events extend this record.
/// </summary>
public abstract record EventEnvelope(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId);
