using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Qabulga yozilish ierarxiyasini yig'adigan per-qator ko'rinish.
/// Patient/Practitioner ism-familiyasi alohida ID-lookup talab qilmasdan join qilingan holda keladi.
/// <see cref="TimeRangeText"/> — interval ko'rinishi ("14:00 - 15:00").
/// </summary>
public sealed record AppointmentRow(
    int Id,
    int PatientId,
    string DateText,
    string TimeText,
    string TimeRangeText,
    string PatientFullName,
    string PatientPhone,
    string PractitionerName,
    string ReasonText,
    AppointmentStatus Status,
    string StatusText,
    bool ReminderOptIn,
    string ColorHex,
    bool HasTreatmentPlan);
