namespace SelvoMex.Services.Reminders;

/// <summary>Result of a reminder / notification service operation.</summary>
public enum ReminderOperationStatus
{
	/// <summary>Operation succeeded.</summary>
	Success = 1,

	/// <summary>One or more validation errors; <see cref="ReminderOperationResult{T}.Errors"/> carries the French message.</summary>
	Invalid = 2,

	/// <summary>Reminder or notification not found in the caller's clinic.</summary>
	NotFound = 3,

	/// <summary>The caller is not allowed to perform the action (role gate or ownership, REM-03 / REM-05).</summary>
	Forbidden = 4,

	/// <summary>Operation succeeded (other name of <see cref="Success"/>).</summary>
	Succeeded = Success,

	/// <summary>Validation error (other name of <see cref="Invalid"/>).</summary>
	Validation = Invalid
}
