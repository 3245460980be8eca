/*
 * One consultation's date, practitioner, optional reason, tooth and observation, with the acts
 * performed during it.
 */
namespace SelvoMex.Domain.Contracts.Patients;

public sealed record ConsultationDto(
    int Id,
    int PatientId,
    DateOnly Date,
    int PractitionerId,
    string PractitionerName,
    string? Reason,
    int? CausalToothNumber,
    string? Observation,
    IReadOnlyList<PerformedActDto> Acts);
