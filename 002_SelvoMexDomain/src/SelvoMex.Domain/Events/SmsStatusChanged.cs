using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Diffuse quand un SMS change de statut (mis en file, envoye, en echec).
/// </summary>
public sealed record SmsStatusChanged(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid SourceWorkstationId,
    int SmsMessageId,
    int? PatientId,
    SmsStatus Status,
    string? FailureReason) : EventEnvelope(EventId, OccurredAtUtc, SourceWorkstationId);
