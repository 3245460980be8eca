/*
 * Describes an appointment operation's outcome as a status with an optional error code and
 * conflict list, plus a generic variant that also carries a value.
 */
using SelvoMex.Domain.Contracts.Appointments;

namespace SelvoMex.Services.Appointments;

public sealed record AppointmentOperationResult<TValue>(
    AppointmentOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    IReadOnlyList<AppointmentConflictDto>? Conflicts = null)
    : AppointmentOperationResult(Status, ErrorCode, Conflicts);

/// <summary>
/// Left unsealed so the generic record can derive from it.
/// </summary>
public record AppointmentOperationResult(
    AppointmentOperationStatus Status,
    string? ErrorCode = null,
    IReadOnlyList<AppointmentConflictDto>? Conflicts = null);
