namespace SelvoMex.Services.Imaging;

/// <summary>Result of an imaging-service operation.</summary>
public enum ImagingOperationStatus
{
	Success = 1,
	Invalid = 2,
	NotFound = 3,
	Forbidden = 4,
	Conflict = 5,
	Validation = Invalid
}
