using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Input de creación o actualización de paciente.
/// </summary>
public sealed record CreatePatientRequest(
    string LastName,
    string FirstName,
    string? Phone,
    Gender? Gender = null,
    int? AgeYears = null,
    DateOnly? BirthDate = null,
    int? WilayaId = null,
    string? BloodType = null,
    string? NationalId = null,
    string? Notes = null,
    bool ConfirmDuplicate = false);
