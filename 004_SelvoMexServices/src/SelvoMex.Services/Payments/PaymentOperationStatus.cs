namespace SelvoMex.Services.Payments;

/// <summary>Result of a payment-service operation.</summary>
public enum PaymentOperationStatus
{
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	Forbidden = 4,
	Conflict = 5,

	/// <summary>Autre nom de <see cref="Invalid"/>.</summary>
	Validation = Invalid
}
