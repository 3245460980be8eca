using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Documents;

// Caller security context passed to the service guards.
public sealed record DocumentActionContext(int UserId, UserRole Role, Guid WorkstationId);

public record DocumentOperationResult(DocumentOperationStatus Status, string? ErrorCode = null)
{
    /// <summary>
    /// This replaces the synthesized positional property and is initialised from the same-named
    /// parameter, so the names must stay identical.
    /// </summary>
    public DocumentOperationStatus Status { get; init; } = Status;
    // Optional error code describing the failure.
    public string? ErrorCode { get; init; } = ErrorCode;
}

/// <summary>
/// Derives from the non-generic result, so callers can check Status and ErrorCode without knowing
/// TValue.
/// </summary>
public sealed record DocumentOperationResult<TValue>(
    DocumentOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? Warning = null) : DocumentOperationResult(Status, ErrorCode)
{
    public TValue? Value { get; init; } = Value;

    // Optional non-fatal warning.
    public string? Warning { get; init; } = Warning;
}
