/*
 * Immutable record pairing a patient id with that patient's tooth states as a read-only list.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;
public sealed record OdontogramDto(
    int PatientId,
    IReadOnlyList<ToothStateDto> Teeth
);
