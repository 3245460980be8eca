using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Projection de lecture d'une entrée d'antécédent médical exposée aux clients HTTP.
/// </summary>
public sealed record MedicalHistoryDto(
    int Id,
    int PatientId,
    MedicalHistoryType Type,
    string Label,
    bool IsCritical,
    string? Notes,
    DateTime CreatedAtUtc);
