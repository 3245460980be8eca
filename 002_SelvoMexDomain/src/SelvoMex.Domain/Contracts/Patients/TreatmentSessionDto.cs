/*
 * Holds one treatment-plan session as an immutable record, with an optional appointment link.
 */
namespace SelvoMex.Domain.Contracts.Patients;

public sealed record TreatmentSessionDto(
    int Id,
    int TreatmentPlanId,
    int SequenceNumber,
    string Label,
    int? AppointmentId,
    bool IsDone,
    int ItemCount);
