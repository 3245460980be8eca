using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Raised when a backup run finishes.
/// </summary>
public sealed record BackupCompleted(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int BackupId,
    bool Success,
    IReadOnlyList<string> Destinations,
    long SizeBytes,
    DateTime FinishedAtUtc) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
