/*
 * Immutable notification record with value equality; its reminder id, snooze time and linked
 * entity fields are nullable, so any may be absent.
 */
using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record NotificationDto(
    int Id,
    int? ReminderId,
    ReminderCategory Category,
    string Title,
    string Message,
    NotificationStatus Status,
    DateTime? SnoozedUntil,
    bool IsPersistent,
    DateTime CreatedAtUtc,
    string? LinkedEntityType,
    int? LinkedEntityId);
