namespace SelvoMex.App.Services.Api;

using System.Globalization;

using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Enums;

/// <inheritdoc cref="IWaitingQueueApiClient"/>
public sealed class WaitingQueueApiClient : IWaitingQueueApiClient
{
    private const string WaitingQueueRoute = "/api/waiting-queue";
    private const string CallSegment = "/call";
    private const string StatusSegment = "/status";
    private const string EmergencySegment = "/emergency";
    private const string ReorderSegment = "/reorder";
    private const string SettleSegment = "/settle";
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Only this status is turned into a missing patient in TryGetPatientAsync. Other statuses
    /// still throw.
    /// </summary>
    private const int NotFoundStatusCode = 404;

    private readonly ApiClient _api;
    private readonly IPatientsApiClient _patients;
    private readonly IAppointmentsApiClient _appointments;

    /// <summary>Crea el cliente sobre el API HTTP autenticado y los contratos de pacientes y agenda.</summary>
    public WaitingQueueApiClient(ApiClient api, IPatientsApiClient patients, IAppointmentsApiClient appointments)
    {
        _api = api;
        _patients = patients;
        _appointments = appointments;
    }

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> GetDayAsync(DateOnly? entryDate = null, CancellationToken cancellationToken = default) =>
        _api.GetAsync<WaitingQueueDayDto>(DayRoute(entryDate), cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> AddAsync(AddWaitingQueueEntryRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<AddWaitingQueueEntryRequest, WaitingQueueDayDto>(WaitingQueueRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> CallAsync(int entryId, CancellationToken cancellationToken = default) =>
        _api.PostAsync<WaitingQueueDayDto>(EntryRoute(entryId) + CallSegment, cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> ChangeStatusAsync(int entryId, ChangeWaitingStatusRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<ChangeWaitingStatusRequest, WaitingQueueDayDto>(EntryRoute(entryId) + StatusSegment, request, cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> ChangeEmergencyAsync(int entryId, ChangeWaitingEmergencyRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<ChangeWaitingEmergencyRequest, WaitingQueueDayDto>(EntryRoute(entryId) + EmergencySegment, request, cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> ReorderAsync(ReorderWaitingQueueRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<ReorderWaitingQueueRequest, WaitingQueueDayDto>(WaitingQueueRoute + ReorderSegment, request, cancellationToken);

    /// <inheritdoc />
    public Task<WaitingQueueDayDto> SettleAsync(SettleWaitingQueueRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SettleWaitingQueueRequest, WaitingQueueDayDto>(WaitingQueueRoute + SettleSegment, request, cancellationToken);

    /// <inheritdoc />
    /// <remarks>
    /// Si el paciente ya está en la sala sale de la propia sala del día; el resto de la ficha del
    /// paciente y su cita, de las consultas existentes del escritorio. Si el paciente ya no existe
    /// (404), se marca como ausente en lugar de fallar.
    /// </remarks>
    public async Task<WaitingQueueAddContext> GetAddContextAsync(int patientId, CancellationToken cancellationToken = default)
    {
        // All three requests start before any await, so they run concurrently. If the day or
        // appointments request fails, the whole call fails. Only a 404 on the patient is absorbed.
        var day = GetDayAsync(cancellationToken: cancellationToken);
        var appointments = _appointments.GetAppointmentsAsync(cancellationToken: cancellationToken);
        var detailTask = TryGetPatientAsync(patientId, cancellationToken);

        await Task.WhenAll([day, appointments, detailTask]);

        // The tasks are already complete after WhenAll, so these awaits only unwrap the results.
        var detail = await detailTask;
        var todayAppointment = FindTodayAppointment(await appointments, patientId);

        // For a missing patient, the name, phone and barcode become empty strings rather than
        // null. IsPatientDeleted is the only way to tell this apart from blank data.
        return new WaitingQueueAddContext(
            PatientId: patientId,
            PatientFullName: detail is null ? string.Empty : ComposeFullName(detail),
            PatientPhone: detail?.Phone ?? string.Empty,
            PatientBarcode: detail?.Barcode ?? string.Empty,
            IsPatientDeleted: detail is null,
            HasActiveEntry: (await day).Entries.Any(entry => entry.PatientId == patientId),
            AppointmentId: todayAppointment?.Id,
            AppointmentStartAt: todayAppointment?.StartAt,
            AppointmentPractitionerName: todayAppointment?.PractitionerName);
    }

    /// <summary>
    /// string.Join treats null parts as empty, and Trim removes the leftover space. An empty
    /// FirstName gives "Pérez" instead of "Pérez ", and both null give "".
    /// </summary>
    private static string ComposeFullName(PatientDetailDto patient) =>
        string.Join(' ', patient.LastName, patient.FirstName).Trim();

    /// <summary>
    /// De las citas del paciente, la primera por hora entre las que siguen vigentes.
    /// </summary>
    /// <remarks>
    /// Los que ya no cuentan como presentados (cancelados, ausencias o los terminados) se descartan;
    /// entre los válidos manda la hora.
    /// </remarks>
    private static AppointmentListItemDto? FindTodayAppointment(IReadOnlyList<AppointmentListItemDto> appointments, int patientId) =>
        appointments
            .Where(appointment => appointment.PatientId == patientId)
            .Where(appointment => appointment.Status is AppointmentStatus.Confirmed or AppointmentStatus.Scheduled)
            .OrderBy(appointment => appointment.StartAt)
            .FirstOrDefault();

    /// <summary>La ficha del paciente, o <see langword="null"/> si ya no existe.</summary>
    private async Task<PatientDetailDto?> TryGetPatientAsync(int patientId, CancellationToken cancellationToken)
    {
        // Cancellation, network errors and any non-404 ApiException still reach the caller.
        try
        {
            return await _patients.GetSummaryAsync(patientId, cancellationToken);
        }
        catch (ApiException exception) when (exception.StatusCode == NotFoundStatusCode)
        {
            return null;
        }
    }

    private static string EntryRoute(int entryId) =>
        WaitingQueueRoute + "/" + entryId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A null date sends no query, so the server chooses the day. A given date is always sent as
    /// yyyy-MM-dd.
    /// </summary>
    private static string DayRoute(DateOnly? entryDate) => entryDate is { } date
        ? WaitingQueueRoute + "?date=" + date.ToString(DateFormat, CultureInfo.InvariantCulture)
        : WaitingQueueRoute;
}
