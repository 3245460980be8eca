/*
 * Private record types nested in the prescription service hold its internal data shapes: a compact
 * list row with a line count and printed flag, a full row with timestamps and its lines, and a
 * snapshot of the prescription fields with line snapshots.
 */
using System;
using System.Collections.Generic;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <summary>
    /// Holds only a count of the lines rather than the lines themselves, so each row stays flat.
    /// </summary>
    private sealed record PrescriptionListRow(
        int Id,
        string Number,
        int PatientId,
        string LastName,
        string FirstName,
        int PractitionerId,
        string PractitionerName,
        DateOnly IssuedDate,
        Language Language,
        int LineCount,
        bool IsPrinted);

    /// <summary>
    /// ConsultationId, PatientWeightKg, Notes and UpdatedAtUtc are nullable and may be absent,
    /// while Lines carries the full line DTOs.
    /// </summary>
    private sealed record PrescriptionRow(
        int Id,
        string Number,
        int PatientId,
        string LastName,
        string FirstName,
        int PractitionerId,
        string PractitionerName,
        int? ConsultationId,
        DateOnly IssuedDate,
        double? PatientWeightKg,
        Language Language,
        string? Notes,
        bool IsPrinted,
        DateTime CreatedAtUtc,
        DateTime? UpdatedAtUtc,
        List<PrescriptionLineDto> Lines);

    private sealed partial record PrescriptionSnapshot(
        string Number,
        int PractitionerId,
        int? ConsultationId,
        DateOnly IssuedDate,
        double? PatientWeightKg,
        Language Language,
        string? Notes,
        List<PrescriptionLineSnapshot> Lines);
}
