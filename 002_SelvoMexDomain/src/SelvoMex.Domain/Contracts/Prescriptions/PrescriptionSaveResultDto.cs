/*
 * Immutable pair of a prescription and a read-only list of alert warnings.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record PrescriptionSaveResultDto(
    PrescriptionDto Prescription,
    IReadOnlyList<PrescriptionAlertDto> Warnings);
