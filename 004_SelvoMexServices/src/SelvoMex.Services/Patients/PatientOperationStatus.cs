namespace SelvoMex.Services.Patients;

/// <summary>Result of a patient-service operation.</summary>
public enum PatientOperationStatus
{
	/// <summary>
	/// Values start at 1, so default(PatientOperationStatus), which is 0, matches no named member.
	/// Keep these numbers stable because the aliases below share them.
	/// </summary>
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	DuplicateDetected = 4,

	/// <summary>The caller's role is not allowed to perform the action.</summary>
	Forbidden = 5,

	/// <summary>The entity changed since it was read - reload and retry.</summary>
	Conflict = 6,

	/// <summary>Other name of <see cref="Success"/>.</summary>
	Ok = Success,

	/// <summary>Other name of <see cref="Invalid"/>.</summary>
	Validation = Invalid,

	/// <summary>Other name of <see cref="DuplicateDetected"/>.</summary>
	Duplicate = DuplicateDetected
}
