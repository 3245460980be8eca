/*
 * Request to update a prescription; consultation, weight and notes default to null, and
 * ConfirmAllergy to false.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record UpdatePrescriptionRequest(
    int PractitionerId,
    Enums.Language Language,
    System.Collections.Generic.IReadOnlyList<PrescriptionLineRequest> Lines,
    int? ConsultationId = null,
    decimal? PatientWeightKg = null,
    string? Notes = null,
    bool ConfirmAllergy = false);
