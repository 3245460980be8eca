/*
 * Holds the agenda's slot and default lengths in minutes, opening hours and working days.
 */
namespace SelvoMex.Domain.Contracts.Appointments;

public sealed record AgendaSettingsDto(
    int SlotMinutes,
    int DefaultDurationMinutes,
    TimeOnly OpeningTime,
    TimeOnly ClosingTime,
    IReadOnlyList<DayOfWeek> WorkingDays);
