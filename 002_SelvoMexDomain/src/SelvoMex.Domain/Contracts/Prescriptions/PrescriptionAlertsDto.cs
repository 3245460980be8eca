/*
 * Immutable records for prescription alerts, each tied to a line index, collected into separate
 * blocking and warning lists.
 */
using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Prescriptions;

/// <summary>
/// Only ErrorCode, IsBlocking, LineIndex and both messages are required; every other member is
/// nullable.
/// </summary>
public sealed record PrescriptionAlertDto(
    string ErrorCode,
    bool IsBlocking,
    int LineIndex,
    int? MedicationId,
    string? MedicationLabel,
    int? TargetLineIndex,
    string? TargetMedicationLabel,
    MedicalHistoryType? TargetHistoryType,
    int? MedicalHistoryId,
    string? MedicalHistoryLabel,
    AlertSeverity? Severity,
    string MessageFr,
    string MessageAr
);

public sealed record PrescriptionAlertsDto(
    IReadOnlyList<PrescriptionAlertDto> Blocking,
    IReadOnlyList<PrescriptionAlertDto> Warnings
);
