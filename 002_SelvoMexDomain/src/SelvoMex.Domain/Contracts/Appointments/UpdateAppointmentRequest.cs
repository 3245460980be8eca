/*
 * Immutable request data for changing an appointment; reason and both flags are optional,
 * defaulting to null and false.
 */
namespace SelvoMex.Domain.Contracts.Appointments;

public sealed record UpdateAppointmentRequest(
    int PatientId,
    int PractitionerId,
    DateTime StartAt,
    DateTime EndAt,
    string? Reason = null,
    bool ReminderOptIn = false,
    bool ForceDoubleBooking = false);
