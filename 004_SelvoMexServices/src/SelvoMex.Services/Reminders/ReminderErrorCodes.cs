namespace SelvoMex.Services.Reminders;

/// <summary>
/// Stable codes returned by M12 reminder / notification services.
/// PRD table: <c>PRD/20-Erreurs-et-messages.md</c> §M12 (<c>ERR-M12-01..06</c>).
/// </summary>
public static class ReminderErrorCodes
{
	/// <summary>Raised when the trimmed title is empty.</summary>
	public const string TitleRequired = "ERR-M12-01";

	/// <summary>Raised when due date is missing, mistyped or in the past.</summary>
	public const string DueDateRequired = "ERR-M12-02";

	/// <summary>Raised when lead days is outside <c>[1 ; 30]</c>.</summary>
	public const string LeadDaysOutOfRange = "ERR-M12-03";

	/// <summary>Linked (<c>RelatedEntity != null</c>) reminders cannot be edited.</summary>
	public const string LinkedReminderReadOnly = "ERR-M12-04";

	/// <summary>Linked (<c>RelatedEntity != null</c>) reminders cannot be deleted.</summary>
	public const string LinkedReminderNotDeletable = "ERR-M12-05";

	/// <summary>Bulk clear of the notification inbox is reserved to admins.</summary>
	public const string ClearRequiresAdmin = "ERR-M12-06";
}
