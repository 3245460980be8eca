namespace SelvoMex.Services.Revenues;

/// <summary>Result of a revenue service operation.</summary>
public enum RevenueOperationStatus
{
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	Forbidden = 4,
	Conflict = 5,

	/// <summary>Autre nom de <see cref="Success"/>.</summary>
	Succeeded = Success,

	/// <summary>Autre nom de <see cref="Invalid"/>.</summary>
	ValidationError = Invalid,

	/// <summary>Autre nom de <see cref="Invalid"/>.</summary>
	InvalidInput = Invalid
}
