using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Patients;

/// <summary>
/// The actor performing a patient operation.
/// </summary>
/// <param name="UserId">The id of the user doing the work.</param>
/// <param name="Role">The user's role.</param>
/// <param name="WorkstationId">The workstation's identifier.</param>
public sealed record PatientActionContext(int UserId, UserRole Role, Guid WorkstationId);

/// <summary>
/// The typed outcome of a patient operation: its status, an error code for
/// refusals, and any duplicate matches found.
/// </summary>
/// <param name="Status">The operation's status.</param>
/// <param name="ErrorCode">The domain error code for refusals, <c>null</c> on
/// success.</param>
/// <param name="Duplicates">The duplicate matches, <c>null</c> when there are
/// none.</param>
public record PatientOperationResult(
    PatientOperationStatus Status,
    string? ErrorCode = null,
    IReadOnlyList<SelvoMex.Domain.Contracts.Patients.DuplicateWarningDto>? Duplicates = null);
