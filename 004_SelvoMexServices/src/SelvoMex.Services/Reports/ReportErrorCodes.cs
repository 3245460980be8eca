namespace SelvoMex.Services.Reports;

/// <summary>Result status of an M07 report operation.</summary>
public enum ReportOperationStatus
{
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	Forbidden = 4,
	/// <summary>
	/// Aliases share the values of Success and Invalid, so they compare equal.
	/// </summary>
	Succeeded = Success,
	Validation = Invalid
}
