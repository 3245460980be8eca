/*
 * Immutable records carrying input for creating medications and prescriptions and for a dose
 * computation; trailing optional parameters default to null or false.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record CreateMedicationRequest(
    string CommercialName,
    string Inn,
    string Form,
    string Strength,
    string? Packaging = null,
    string? AllergyFamily = null);

/// <summary>
/// A prescription holds its medication lines as a read-only list.
/// </summary>
public sealed record CreatePrescriptionRequest(
    int PatientId,
    int PractitionerId,
    Language Language,
    IReadOnlyList<PrescriptionLineRequest> Lines,
    int? ConsultationId = null,
    decimal? PatientWeightKg = null,
    string? Notes = null,
    bool ConfirmAllergy = false);

/// <summary>
/// Weight arrives here as text, not as a number.
/// </summary>
public sealed record ComputeDoseRequest(
    int DoseCalculatorRuleId,
    string WeightKg,
    decimal? SelectedMlPerDose = null);
