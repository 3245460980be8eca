/*
 * Immutable request carrying one flag that marks a reminder done or not done.
 */
namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record SetReminderDoneRequest(bool IsDone);
