namespace SelvoMex.Domain.Contracts.Appointments;

/// <summary>
/// Payload de criação de uma consulta. ReminderOptIn e ForceDoubleBooking vêm desmarcados por padrão.
/// </summary>
public sealed record CreateAppointmentRequest(
    int PatientId,
    int PractitionerId,
    DateTime StartAt,
    DateTime EndAt,
    string? Reason = null,
    bool ReminderOptIn = false,
    bool ForceDoubleBooking = false);
