/*
 * Declares the private record shapes that the PatientService partial class uses to carry patient,
 * consultation, performed-act and dental-act data; they are nested and private, so only
 * PatientService code can build or read them.
 */
using System;
using System.Collections.Generic;
using SelvoMex.Domain.Contracts;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService : IPatientService
{
    /// <summary>
    /// Record equality compares MedicalHistories by list reference, so two rows whose lists hold
    /// equal entries are still unequal unless they share the same list.
    /// </summary>
    private sealed record PatientDetailRow(
        Patient Patient,
        string? WilayaNameFr,
        string? PractitionerName,
        decimal OutstandingBalance,
        int ConsultationCount,
        List<MedicalHistoryDto> MedicalHistories);

    /// <summary>
    /// Acts is a mutable list, so any code holding this record can add or remove acts after
    /// construction.
    /// </summary>
    private sealed record ConsultationRow(
        int Id,
        int PatientId,
        DateOnly Date,
        int PractitionerId,
        string? PractitionerName,
        string? Reason,
        int? CausalToothNumber,
        string? Observation,
        List<PerformedActRow> Acts);

    private sealed record PerformedActRow(
        int Id,
        int ConsultationId,
        int DentalActId,
        string? DentalActCode,
        string? DentalActLabelFr,
        string? DentalActLabelAr,
        int? ToothNumber,
        decimal Fee,
        decimal DiscountAmount);

    private sealed record DentalActRow(
        int Id,
        string? Code,
        string? LabelFr,
        string? LabelAr,
        ActCategory Category,
        decimal Price);
}
