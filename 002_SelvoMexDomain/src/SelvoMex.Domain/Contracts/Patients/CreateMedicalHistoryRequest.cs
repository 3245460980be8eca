/*
 * Carries the input for creating one medical history entry for a patient.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Label has no default, so callers must pass it, though null is allowed.
/// </summary>
public sealed record CreateMedicalHistoryRequest(
    MedicalHistoryType Type,
    string? Label,
    bool? IsCritical = null,
    string? Notes = null);
