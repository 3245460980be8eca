using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// One row of the patient list.
/// </summary>
public sealed record PatientListItemDto(
    int Id,
    string LastName,
    string FirstName,
    Gender? Gender,
    int? AgeYears,
    bool IsBirthDateEstimated,
    string? Phone,
    string? Barcode,
    long OutstandingBalanceCts,
    DateTime CreatedAtUtc,
    bool HasCriticalHistory);
