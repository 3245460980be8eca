using SelvoMex.Domain.Enums;
namespace SelvoMex.Domain.Contracts.Appointments;

/// <summary>
/// Linha da lista (mês/semana/dia) — já vem com nomes resolvidos.
/// </summary>
public sealed record AppointmentListItemDto(
    int Id,
    int PatientId,
    string PatientFullName,
    string PatientPhone,
    int PractitionerId,
    string PractitionerName,
    string PractitionerColorHex,
    DateTime StartAt,
    DateTime EndAt,
    string? Reason,
    AppointmentStatus Status,
    bool ReminderOptIn,
    int? TreatmentSessionId);
