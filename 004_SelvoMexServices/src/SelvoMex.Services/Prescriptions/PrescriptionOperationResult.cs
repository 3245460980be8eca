/*
 * Carries a prescription operation's status, optional error code and optional alerts, with a
 * generic variant that also returns a value.
 */
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.Services.Prescriptions;

public record PrescriptionOperationResult(
    PrescriptionOperationStatus Status,
    string? ErrorCode = null,
    IReadOnlyList<PrescriptionAlertDto>? Alerts = null);

/// <summary>
/// Passes Status, ErrorCode and Alerts to the base record, so callers can still read them through
/// the non-generic type.
/// </summary>
public sealed record PrescriptionOperationResult<TValue>(
    PrescriptionOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    IReadOnlyList<PrescriptionAlertDto>? Alerts = null)
    : PrescriptionOperationResult(Status, ErrorCode, Alerts);
