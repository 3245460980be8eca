using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Prescriptions;

/// <summary>Read-only view of a prescription header together with its lines.</summary>
public sealed record PrescriptionDto(
    int Id,
    string Number,
    int PatientId,
    string PatientFullName,
    int PractitionerId,
    string PractitionerName,
    int? ConsultationId,
    DateOnly IssuedDate,
    decimal? PatientWeightKg,
    Language Language,
    string? Notes,
    bool IsPrinted,
    IReadOnlyList<PrescriptionLineDto> Lines,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc);

/// <summary>Read-only view of a prescription line. Either a catalog medication or a free-text entry.</summary>
public sealed record PrescriptionLineDto(
    int Id,
    int? MedicationId,
    string? MedicationCommercialName,
    string? MedicationInn,
    string? MedicationForm,
    string? MedicationStrength,
    string? FreeText,
    string? Dosage,
    int? DurationDays,
    int DisplayOrder);
