/*
 * Immutable record that gathers a patient's identity, contact, practitioner and administrative
 * fields with a medical-history list and consultation and document counts into one positional
 * value.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Most fields are nullable; Id, the balance (held as a whole-number long), both counts,
/// IsBirthDateEstimated and CreatedAtUtc are value types that cannot be null.
/// </summary>
public sealed record PatientDetailDto(
    int Id,
    string? LastName,
    string? FirstName,
    DateOnly? BirthDate,
    bool IsBirthDateEstimated,
    int? AgeYears,
    Gender? Gender,
    string? Phone,
    string? Phone2,
    string? Email,
    string? Address,
    int? WilayaId,
    string? WilayaNameFr,
    int? PractitionerId,
    string? PractitionerName,
    string? BloodType,
    string? NationalId,
    string? Barcode,
    string? Notes,
    long OutstandingBalanceCts,
    IReadOnlyList<MedicalHistoryDto> MedicalHistories,
    int ConsultationCount,
    int DocumentCount,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc
);
