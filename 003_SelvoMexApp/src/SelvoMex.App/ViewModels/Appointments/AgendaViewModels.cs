/*
 * Immutable records hold ready-to-show agenda data: calendar days, columns, appointment blocks and
 * time choices. The columns and blocks implement the agenda control interfaces.
 */
using SelvoMex.App.Controls.Agenda;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Appointments;

public sealed record AgendaCalendarDay(
    DateOnly Date,
    string Text,
    bool IsToday,
    bool IsSelected,
    bool IsCurrentMonth,
    bool IsWeekend,
    bool HasAppointments);

/// <summary>
/// Key is typed object, so record equality compares it through that value's own Equals.
/// </summary>
public sealed record AgendaColumnItem(
    object Key,
    int PractitionerId,
    DateOnly Date,
    string Header,
    string ColorHex) : IAgendaColumn;

public sealed record AgendaBlockItem(
    int Id,
    object ColumnKey,
    int PatientId,
    int PractitionerId,
    DateTime StartAt,
    DateTime EndAt,
    string PatientFullName,
    string ReasonText,
    string TimeRangeText,
    AppointmentStatus Status,
    string StatusText,
    string ColorHex,
    bool HasTreatmentPlan,
    bool ReminderOptIn) : IAgendaLayoutItem;

public sealed record AgendaTimeOption(
    TimeOnly Value,
    string LabelText,
    bool IsWithinOpeningHours);
