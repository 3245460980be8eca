using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Publié par le balayage des rappels quand un rappel arrive à échéance et reçoit sa notification.
/// </summary>
public sealed record ReminderDue(
    Guid EventId,
    DateTime OccurredAtUtc,
    Guid CorrelationId,
    int ReminderId,
    ReminderCategory Category,
    string Title,
    DateOnly DueDate,
    string? LinkedEntityType,
    int? LinkedEntityId) : EventEnvelope(EventId, OccurredAtUtc, CorrelationId);
