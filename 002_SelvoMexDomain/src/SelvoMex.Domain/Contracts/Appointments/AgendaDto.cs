/*
 * Carries one agenda response: a date span with its settings, practitioners and appointment list
 * items.
 */
using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.Domain.Contracts.Appointments;

public sealed record AgendaDto(
    DateOnly From,
    DateOnly To,
    AgendaSettingsDto Settings,
    IReadOnlyList<PractitionerDto> Practitioners,
    IReadOnlyList<AppointmentListItemDto> Appointments);
