namespace SelvoMex.Domain.Contracts.Appointments;

/// <summary>
/// Retorno do Create/Update: a consulta gravada, avisos e conflitos encontrados.
/// </summary>
public sealed record AppointmentSaveResultDto(
    AppointmentDto Appointment,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<AppointmentConflictDto> Conflicts);
