/*
 * Reminder operation outcome: a status and an optional error code.
 */
namespace SelvoMex.Services.Reminders
{
    public record ReminderOperationResult(ReminderOperationStatus Status, string? ErrorCode = null);

    /// <summary>
    /// Adds a value, and instances still pass as the base result type.
    /// </summary>
    public sealed record ReminderOperationResult<TValue>(
        ReminderOperationStatus Status,
        TValue? Value = default,
        string? ErrorCode = null)
        : ReminderOperationResult(Status, ErrorCode);
}
