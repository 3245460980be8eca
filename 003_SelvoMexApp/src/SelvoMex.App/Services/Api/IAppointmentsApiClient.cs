using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>Calendar, rendezvous and planning calls against the API surface.</summary>
public interface IAppointmentsApiClient
{
    /// <summary>Visible rendezvous of the range, or of all practitioners when none is given.</summary>
    Task<IReadOnlyList<AppointmentListItemDto>> GetAppointmentsAsync(
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        int? practitionerId = null,
        AppointmentStatus? status = null,
        CancellationToken cancellationToken = default);

    /// <summary>Full detail of one rendezvous.</summary>
    Task<AppointmentDto> GetAppointmentAsync(int appointmentId, CancellationToken cancellationToken = default);

    /// <summary>The practice's calendar: rendezvous, time off and opening hours per practitioner.</summary>
    Task<AgendaDto> GetAgendaAsync(
        DateOnly? fromDate = null,
        DateOnly? toDate = null,
        int? practitionerId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Plans a rendezvous.</summary>
    Task<AppointmentSaveResultDto> CreateAppointmentAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default);

    /// <summary>Reschedules or rewrites a rendezvous.</summary>
    Task<AppointmentSaveResultDto> UpdateAppointmentAsync(int appointmentId, UpdateAppointmentRequest request, CancellationToken cancellationToken = default);

    /// <summary>Changes the consultation state of a rendezvous.</summary>
    Task<AppointmentDto> ChangeStatusAsync(int appointmentId, ChangeAppointmentStatusRequest request, CancellationToken cancellationToken = default);

    /// <summary>Cancels a rendezvous with the given reason.</summary>
    Task<AppointmentDto> CancelAppointmentAsync(int appointmentId, string cancelReason, CancellationToken cancellationToken = default);
}
