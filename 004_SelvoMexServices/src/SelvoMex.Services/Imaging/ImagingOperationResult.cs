namespace SelvoMex.Services.Imaging;

/// <summary>
/// Represents the result of an imaging operation, indicating the outcome and any relevant error information.
/// </summary>
/// <param name="Status">The status of the imaging operation, indicating whether it was successful or failed, and if failed, the type of failure</param>
/// <param name="ErrorCode">An optional error code providing additional information about the failure, if applicable.</param>
public record ImagingOperationResult(ImagingOperationStatus Status, string? ErrorCode = null);

/// <summary>
/// Represents the result of an imaging operation that returns a value, including the outcome status, the value itself, and any error information.
/// </summary>
/// <typeparam name="TValue">The type of the value returned by the imaging operation.</typeparam>
/// <param name="Status">The status of the imaging operation, indicating whether it was successful or failed, and if failed, the type of failure that occurred.</param>
/// <param name="Value">The value returned by the imaging operation if it was successful, or <see langword="null"/> if the operation failed.</param>
/// <param name="ErrorCode">An optional error code providing additional information about the failure, if applicable.</param>
/// <param name="ErrorArgument">Optional parameter that contains details about the failure.</param>
public sealed record ImagingOperationResult<TValue>(ImagingOperationStatus Status, TValue? Value = default, string? ErrorCode = null, string? ErrorArgument = null) : ImagingOperationResult(Status, ErrorCode);
