namespace SelvoMex.Services.Revenues;

/// <summary>Result of a revenue service operation.</summary>
public enum RevenueOperationStatus
{
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	Forbidden = 4,
	Conflict = 5
}
