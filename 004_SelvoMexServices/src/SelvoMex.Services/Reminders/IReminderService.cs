using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Reminders;

/// <summary>
/// Public facade for M12 — reminder tasks (<c>reminders</c>) and the in-app
/// bell notification inbox (<c>notifications</c>). One instance per request
/// scope; tenant from <c>FILTER.clinic_id</c>.
/// </summary>
public interface IReminderService
{
	// --- §5 Reminders ---

	/// <summary>
	/// Reminders visible to the caller. Non-admins without
	/// <c>ACCESS.RECORDS_READ</c> only see reminders they created
	/// (<c>REM-03</c>). Ordered by due date then id.
	/// </summary>
	Task<IReadOnlyList<ReminderRowDto>> GetRemindersAsync(
		ReminderFilter filter,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Create a standalone reminder; title trimmmed non-empty
	/// (<c>ERR-M12-01</c>), due date ≥ today, lead days 1..30 for
	/// <c>occurrence</c> type (<c>ERR-M12-02</c>, <c>ERR-M12-03</c>). One
	/// <c>CREATE</c> entry in
	/// <see cref="AuditEntryTable.Reminders"/> within the same unit of work.
	/// </summary>
	Task<ReminderOperationResult<ReminderRowDto>> CreateReminderAsync(
		SaveReminderRequest request,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Update a standalone reminder. Linked reminders
	/// (<c>RelatedEntity != null</c>) are refused with
	/// <c>ERR-M12-04</c> (<c>REM-06</c>); the same field and type-specific
	/// checks as create apply. One
	/// <c>UPDATE</c> entry in <see cref="AuditEntryTable.Reminders"/>.
	/// </summary>
	Task<ReminderOperationResult<ReminderRowDto>> UpdateReminderAsync(
		int reminderId,
		SaveReminderRequest request,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Mark a reminder done or not done. Linked reminders are refused with
	/// <c>ERR-M12-04</c> (<c>REM-06</c>). No audit entry — only
	/// <c>CREATE</c>, <c>UPDATE</c> and <c>DELETE</c> are logged (M12).
	/// </summary>
	Task<ReminderOperationResult<ReminderRowDto>> SetDoneAsync(
		int reminderId,
		bool isDone,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Soft-delete a standalone reminder (<c>deleted = TRUE</c>). Only
	/// admins may delete (<c>REM-05</c>). Linked reminders
	/// (<c>RelatedEntity != null</c>) are refused with
	/// <c>ERR-M12-05</c>.
	/// </summary>
	Task<ReminderOperationResult> DeleteReminderAsync(
		int reminderId,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	// --- §6 Notifications ---

	/// <summary>
	/// Inbox listing, newest first, bounded at 50 rows.
	/// <paramref name="unreadOnly"/> restricts to unread rows only.
	/// </summary>
	Task<NotificationListDto> GetNotificationsAsync(
		bool unreadOnly,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Mark a single notification read (<c>isRead = TRUE</c>).</summary>
	Task<ReminderOperationResult> MarkReadAsync(
		int notificationId,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Snooze a notification until the given instant (≥ now, strictly in future).</summary>
	Task<ReminderOperationResult> SnoozeAsync(
		int notificationId,
		SnoozeNotificationRequest request,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Dismiss a notification (<c>isDismissed = TRUE</c>).</summary>
	Task<ReminderOperationResult> DismissAsync(
		int notificationId,
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Bulk mark-read for the caller's own unread rows.</summary>
	Task<ReminderOperationResult> MarkAllReadAsync(
		ReminderActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Soft-delete every non-deleted notification owned by the caller.
	/// Admin-only (<c>PARAM.MANAGE_PREFERENCES</c>); practitioners and
	/// assistants are refused with <c>ERR-M12-06</c>.
	/// </summary>
	Task<ReminderOperationResult> ClearAsync(
		ReminderActionContext context,
		CancellationToken cancellationToken = default);
}
