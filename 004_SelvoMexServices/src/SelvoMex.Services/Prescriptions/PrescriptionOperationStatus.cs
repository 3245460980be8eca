namespace SelvoMex.Services.Prescriptions;

/// <summary>Result of a prescription-service operation.</summary>
public enum PrescriptionOperationStatus
{
	/// <summary>Operation succeeded.</summary>
	Success = 1,

	/// <summary>One or more validation errors; <see cref="PrescriptionOperationResult{T}.Errors"/> carries the French message.</summary>
	Invalid = 2,

	/// <summary>Not found (medication, prescription, template, line or tariff rule).</summary>
	NotFound = 3,

	/// <summary>An allergen substance exactly matches a medication (RG-08-10).</summary>
	AllergyBlocked = 4,

	/// <summary>The prescription already has its print document — immutable (RG-08-08).</summary>
	Locked = 5,

	/// <summary>Caller is neither <c>admin</c> nor <c>practitioner</c>.</summary>
	Forbidden = 6
}
