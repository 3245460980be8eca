/*
 * Immutable request that wraps the chosen SnoozeDuration value.
 */
namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record SnoozeNotificationRequest(SnoozeDuration Duration);
