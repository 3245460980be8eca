using SelvoMex.Domain.Enums;
namespace SelvoMex.Domain.Contracts.Appointments;

/// <summary>
/// Payload para mudança de status de uma consulta, com motivo de cancelamento opcional.
/// </summary>
public sealed record ChangeAppointmentStatusRequest(
    AppointmentStatus NewStatus,
    string? CancelReason = null);
