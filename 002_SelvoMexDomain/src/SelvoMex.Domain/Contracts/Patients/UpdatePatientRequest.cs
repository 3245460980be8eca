using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>Updates a patient.</summary>
public sealed record UpdatePatientRequest(
    string LastName,
    string FirstName,
    string Phone,
    Gender? Gender = null,
    int? AgeYears = null,
    DateOnly? BirthDate = null,
    int? WilayaId = null,
    int? PractitionerId = null,
    string? BloodType = null,
    string? NationalId = null,
    string? Phone2 = null,
    string? Email = null,
    string? Address = null,
    string? Notes = null);
