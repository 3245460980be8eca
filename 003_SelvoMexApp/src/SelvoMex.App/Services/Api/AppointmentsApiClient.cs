/*
 * Builds the appointment and agenda routes and hands each call to the shared ApiClient, which
 * attaches the session token, reads the JSON and turns failed responses into ApiException. The
 * list and agenda reads share one query builder that appends only the filters actually given.
 * Single-appointment routes append the id. Status changes post to a sub-route. Cancellation sends
 * a DELETE with the reason in the query string and reads back the updated appointment.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// L'emploi du temps côté serveur (RF-17, NFR-30.1 à 30.3).
/// </summary>
public sealed class AppointmentsApiClient : IAppointmentsApiClient
{
    private const string AppointmentsRoute = "/api/appointments";
    private const string AgendaRoute = "/api/agenda";
    private const string StatusSegment = "/status";
    /// <summary>
    /// Year-month-day formatted with the invariant culture, so the query text does not depend on
    /// the user's locale settings.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";
    private readonly ApiClient _api;

    public AppointmentsApiClient(ApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<AppointmentListItemDto>> GetAppointmentsAsync(DateOnly? fromDate = null,
        DateOnly? toDate = null, int? practitionerId = null, AppointmentStatus? status = null, CancellationToken cancellationToken = default)
    {
        // Awaited rather than returned directly because Task<List<T>> does not convert to
        // Task<IReadOnlyList<T>>; the list itself is returned as the read-only view.
        return await _api.GetAsync<List<AppointmentListItemDto>>(BuildRangeRoute(AppointmentsRoute, fromDate,
            toDate, practitionerId, status), cancellationToken);
    }

    public Task<AppointmentDto> GetAppointmentAsync(int appointmentId, CancellationToken cancellationToken = default)
    {
        return _api.GetAsync<AppointmentDto>(AppointmentRoute(appointmentId), cancellationToken);
    }

    public Task<AgendaDto> GetAgendaAsync(DateOnly? fromDate = null, DateOnly? toDate = null,
        int? practitionerId = null, CancellationToken cancellationToken = default)
    {
        // The agenda takes no status filter, so null is passed and no status parameter is
        // appended.
        return _api.GetAsync<AgendaDto>(BuildRangeRoute(AgendaRoute, fromDate,
            toDate, practitionerId, null), cancellationToken);
    }

    /// <summary>
    /// Le verdict rendu par le serveur reste la seule décision (NFR-30.2) : un conflit de créneau
    /// n'est pas ici une erreur, mais le corps d'un <see cref="AppointmentSaveResultDto" />.
    /// </summary>
    public Task<AppointmentSaveResultDto> CreateAppointmentAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<CreateAppointmentRequest, AppointmentSaveResultDto>(AppointmentsRoute, request, cancellationToken);
    }

    public Task<AppointmentSaveResultDto> UpdateAppointmentAsync(int appointmentId, UpdateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        return _api.PutAsync<UpdateAppointmentRequest, AppointmentSaveResultDto>(AppointmentRoute(appointmentId), request, cancellationToken);
    }

    public Task<AppointmentDto> ChangeStatusAsync(int appointmentId, ChangeAppointmentStatusRequest request, CancellationToken cancellationToken = default)
    {
        // Targets the status sub-route, for example /api/appointments/42/status.
        return _api.PostAsync<ChangeAppointmentStatusRequest, AppointmentDto>(AppointmentRoute(appointmentId) + StatusSegment, request, cancellationToken);
    }

    /// <summary>
    /// Annule un rendez-vous ; le motif écrit est transmis au serveur.
    /// </summary>
    public Task<AppointmentDto> CancelAppointmentAsync(int appointmentId, string cancelReason, CancellationToken cancellationToken = default)
    {
        // The reason is escaped before going into the query string, so a reason such as "no show"
        // is sent as "no%20show".
        return _api.DeleteAsync<AppointmentDto>(
            AppointmentRoute(appointmentId) + "?reason=" + Uri.EscapeDataString(cancelReason), cancellationToken);
    }

    private static string AppointmentRoute(int appointmentId)
    {
        // For id 42 this yields /api/appointments/42; the invariant culture keeps the digits free
        // of locale formatting.
        return AppointmentsRoute + "/" + appointmentId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Construit la query commune au listing des rendez-vous et à l'agenda (RF-17).
    /// </summary>
    private static string BuildRangeRoute(string route, DateOnly? fromDate, DateOnly? toDate,
        int? practitionerId, AppointmentStatus? status)
    {
        var query = new StringBuilder(route);
        // Starts as '?' and is switched to '&' by the first parameter written. For practitioner 7
        // and status 2 alone, the result is /api/appointments?practitionerId=7&status=2.
        var separator = '?';
        Append("from", fromDate?.ToString(DateFormat, CultureInfo.InvariantCulture));
        Append("to", toDate?.ToString(DateFormat, CultureInfo.InvariantCulture));
        Append("practitionerId", practitionerId?.ToString(CultureInfo.InvariantCulture));
        // The enum is sent as its underlying integer, not its name.
        Append("status", status is { } value ? ((int)value).ToString(CultureInfo.InvariantCulture) : null);
        return query.ToString();

        void Append(string name, string? value)
        {
            // A missing filter adds nothing. With every filter null, the route comes back
            // unchanged, without '?'.
            if (value is null)
            {
                return;
            }

            query.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
            separator = '&';
        }
    }
}
