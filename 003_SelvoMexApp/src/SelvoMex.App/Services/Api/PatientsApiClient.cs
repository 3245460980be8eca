using System.Globalization;
using System.Net.Http.Json;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// REST client for the patient-centered domain: patients, consultations, medical histories,
/// odontogram and treatment plans, and dental acts.
/// </summary>
public sealed class PatientsApiClient(ApiClient api) : IPatientsApiClient
{
    /// <summary>Root route for the patients resource.</summary>
    private const string PatientsRoute = "/api/patients";

    /// <summary>Root route for the consultations resource.</summary>
    private const string ConsultationsRoute = "/api/consultations";

    /// <summary>Root route for the medical histories resource.</summary>
    private const string MedicalHistoriesRoute = "/api/medical-histories";

    /// <summary>Root route for the dental acts catalogue resource.</summary>
    private const string DentalActsRoute = "/api/dental-acts";

    /// <summary>Root route for the practitioners catalogue resource.</summary>
    private const string PractitionersRoute = "/api/practitioners";

    /// <summary>Root route for the wilayas catalogue resource.</summary>
    private const string WilayasRoute = "/api/wilayas";

    /// <summary>Root route for the treatment plans resource.</summary>
    private const string TreatmentPlansRoute = "/api/treatment-plans";

    /// <summary>Route segment appended to a patient route to read its denormalized summary.</summary>
    private const string SummarySegment = "/summary";

    /// <summary>Route segment appended to a patient route to address its consultations.</summary>
    private const string ConsultationsSegment = "/consultations";

    /// <summary>Route segment appended to a patient route to address its medical histories.</summary>
    private const string MedicalHistoriesSegment = "/medical-histories";

    /// <summary>Route segment appended to a patient route to open its dossier on the doctor station.</summary>
    private const string OpenOnDoctorSegment = "/open-on-doctor";

    /// <summary>Route segment appended to a patient route to address its odontogram.</summary>
    private const string OdontogramSegment = "/odontogram";

    /// <summary>Route segment appended to a patient route prefix to address one tooth.</summary>
    private const string TeethSegment = "/teeth/";

    /// <summary>Route segment appended to a tooth route to address its history.</summary>
    private const string HistorySegment = "/history";

    /// <summary>Route segment appended to a patient route to address its treatment plans.</summary>
    private const string TreatmentPlansSegment = "/treatment-plans";

    /// <summary>Route segment appended to a treatment plan route to accept it.</summary>
    private const string AcceptSegment = "/accept";

    /// <summary>Route segment appended to a treatment plan route to abandon it.</summary>
    private const string AbandonSegment = "/abandon";

    /// <summary>Route segment appended to a treatment plan route to address its items.</summary>
    private const string ItemsSegment = "/items";

    /// <summary>Route segment appended to a treatment plan route to address its sessions.</summary>
    private const string SessionsSegment = "/sessions";

    /// <summary>Cached wilayas catalogue; the reference data is static, so it is fetched once per client.</summary>
    private IReadOnlyList<WilayaDto>? _wilayas;

    /// <summary>
    /// Searches patients by name, phone, NSS, NIN or mutual card number, most recently added first.
    /// </summary>
    public async Task<PagedResult<PatientListItemDto>> SearchAsync(string query, int page, int pageSize, CancellationToken cancellationToken = default) =>
        await api.GetAsync<PagedResult<PatientListItemDto>>(BuildSearchRoute(query, page, pageSize), cancellationToken);

    /// <summary>
    /// Reads one patient's denormalized summary by Id.
    /// </summary>
    public Task<PatientDetailDto> GetSummaryAsync(int patientId, CancellationToken cancellationToken = default) =>
        api.GetAsync<PatientDetailDto>(PatientRoute(patientId) + SummarySegment, cancellationToken);

    /// <summary>
    /// Registers a new patient demographic record.
    /// </summary>
    public Task<PatientDetailDto> CreateAsync(CreatePatientRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreatePatientRequest, PatientDetailDto>(PatientsRoute, request, cancellationToken);

    /// <summary>
    /// Updates an existing patient demographic record.
    /// </summary>
    public Task<PatientDetailDto> UpdateAsync(int patientId, UpdatePatientRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<UpdatePatientRequest, PatientDetailDto>(PatientRoute(patientId), request, cancellationToken);

    /// <summary>
    /// Soft deletes a patient record.
    /// </summary>
    public Task DeleteAsync(int patientId, CancellationToken cancellationToken = default) =>
        api.DeleteAsync(PatientRoute(patientId), cancellationToken);

    /// <summary>
    /// Reads the consultations linked to one patient, most recent first.
    /// </summary>
    public async Task<IReadOnlyList<ConsultationDto>> GetConsultationsAsync(int patientId, CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<ConsultationDto>>(PatientRoute(patientId) + ConsultationsSegment, cancellationToken);

    /// <summary>
    /// Registers a new consultation linked to one patient.
    /// </summary>
    public Task<ConsultationDto> CreateConsultationAsync(int patientId, CreateConsultationRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateConsultationRequest, ConsultationDto>(PatientRoute(patientId) + ConsultationsSegment, request, cancellationToken);

    /// <summary>
    /// Changes the metadata of an existing consultation, without touching its treatment lines.
    /// </summary>
    public Task<ConsultationDto> UpdateConsultationAsync(int consultationId, CreateConsultationRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<CreateConsultationRequest, ConsultationDto>(
            $"{ConsultationsRoute}/{ToRouteValue(consultationId)}",
            request,
            cancellationToken);

    /// <summary>
    /// Reads the medical histories of one patient, most recent first.
    /// </summary>
    public async Task<IReadOnlyList<MedicalHistoryDto>> GetMedicalHistoriesAsync(int patientId, CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<MedicalHistoryDto>>(PatientRoute(patientId) + MedicalHistoriesSegment, cancellationToken);

    /// <summary>
    /// Registers a new medical history linked to one patient.
    /// </summary>
    public Task<MedicalHistoryDto> CreateMedicalHistoryAsync(int patientId, CreateMedicalHistoryRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateMedicalHistoryRequest, MedicalHistoryDto>(PatientRoute(patientId) + MedicalHistoriesSegment, request, cancellationToken);

    /// <summary>
    /// Soft deletes a medical history record.
    /// </summary>
    public Task DeleteMedicalHistoryAsync(int medicalHistoryId, CancellationToken cancellationToken = default) =>
        api.DeleteAsync($"{MedicalHistoriesRoute}/{ToRouteValue(medicalHistoryId)}", cancellationToken);

    /// <summary>
    /// Reads the odontogram of one patient.
    /// </summary>
    public Task<OdontogramDto> GetOdontogramAsync(int patientId, CancellationToken cancellationToken = default) =>
        api.GetAsync<OdontogramDto>(PatientRoute(patientId) + OdontogramSegment, cancellationToken);

    /// <summary>
    /// Reads the recorded history of one tooth of a patient.
    /// </summary>
    public async Task<IReadOnlyList<ToothRecordDto>> GetToothHistoryAsync(int patientId, int fdiNumber, CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<ToothRecordDto>>(ToothRoute(patientId, fdiNumber) + HistorySegment, cancellationToken);

    /// <summary>
    /// Changes the state of one tooth of a patient.
    /// </summary>
    public Task<ToothStateDto> UpdateToothStateAsync(int patientId, int fdiNumber, UpdateToothStateRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<UpdateToothStateRequest, ToothStateDto>(ToothRoute(patientId, fdiNumber), request, cancellationToken);

    /// <summary>
    /// Reads the treatment plans of one patient.
    /// </summary>
    public async Task<IReadOnlyList<TreatmentPlanDto>> GetTreatmentPlansAsync(int patientId, CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<TreatmentPlanDto>>(PatientRoute(patientId) + TreatmentPlansSegment, cancellationToken);

    /// <summary>
    /// Registers a new treatment plan linked to one patient.
    /// </summary>
    public Task<TreatmentPlanDto> CreateTreatmentPlanAsync(int patientId, CreateTreatmentPlanRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateTreatmentPlanRequest, TreatmentPlanDto>(PatientRoute(patientId) + TreatmentPlansSegment, request, cancellationToken);

    /// <summary>
    /// Updates an existing treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> UpdateTreatmentPlanAsync(int treatmentPlanId, UpdateTreatmentPlanRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<UpdateTreatmentPlanRequest, TreatmentPlanDto>(TreatmentPlanRoute(treatmentPlanId), request, cancellationToken);

    /// <summary>
    /// Deletes a treatment plan.
    /// </summary>
    public Task DeleteTreatmentPlanAsync(int treatmentPlanId, CancellationToken cancellationToken = default) =>
        api.DeleteAsync(TreatmentPlanRoute(treatmentPlanId), cancellationToken);

    /// <summary>
    /// Accepts a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> AcceptTreatmentPlanAsync(int treatmentPlanId, AcceptTreatmentPlanRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<AcceptTreatmentPlanRequest, TreatmentPlanDto>(TreatmentPlanRoute(treatmentPlanId) + AcceptSegment, request, cancellationToken);

    /// <summary>
    /// Abandons a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> AbandonTreatmentPlanAsync(int treatmentPlanId, CancellationToken cancellationToken = default) =>
        api.PostAsync<TreatmentPlanDto>(TreatmentPlanRoute(treatmentPlanId) + AbandonSegment, cancellationToken);

    /// <summary>
    /// Adds an item to a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> AddTreatmentPlanItemAsync(int treatmentPlanId, CreateTreatmentPlanItemRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateTreatmentPlanItemRequest, TreatmentPlanDto>(TreatmentPlanRoute(treatmentPlanId) + ItemsSegment, request, cancellationToken);

    /// <summary>
    /// Updates one item of a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> UpdateTreatmentPlanItemAsync(int treatmentPlanId, int itemId, CreateTreatmentPlanItemRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<CreateTreatmentPlanItemRequest, TreatmentPlanDto>(
            $"{TreatmentPlanRoute(treatmentPlanId)}{ItemsSegment}/{ToRouteValue(itemId)}",
            request,
            cancellationToken);

    /// <summary>
    /// Removes one item from a treatment plan.
    /// </summary>
    public Task DeleteTreatmentPlanItemAsync(int treatmentPlanId, int itemId, CancellationToken cancellationToken = default) =>
        api.DeleteAsync($"{TreatmentPlanRoute(treatmentPlanId)}{ItemsSegment}/{ToRouteValue(itemId)}", cancellationToken);

    /// <summary>
    /// Adds a session to a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> AddTreatmentSessionAsync(int treatmentPlanId, CreateTreatmentSessionRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateTreatmentSessionRequest, TreatmentPlanDto>(TreatmentPlanRoute(treatmentPlanId) + SessionsSegment, request, cancellationToken);

    /// <summary>
    /// Updates one session of a treatment plan.
    /// </summary>
    public Task<TreatmentPlanDto> UpdateTreatmentSessionAsync(int treatmentPlanId, int sessionId, CreateTreatmentSessionRequest request, CancellationToken cancellationToken = default) =>
        api.PutAsync<CreateTreatmentSessionRequest, TreatmentPlanDto>(
            $"{TreatmentPlanRoute(treatmentPlanId)}{SessionsSegment}/{ToRouteValue(sessionId)}",
            request,
            cancellationToken);

    /// <summary>
    /// Removes one session from a treatment plan.
    /// </summary>
    public Task DeleteTreatmentSessionAsync(int treatmentPlanId, int sessionId, CancellationToken cancellationToken = default) =>
        api.DeleteAsync($"{TreatmentPlanRoute(treatmentPlanId)}{SessionsSegment}/{ToRouteValue(sessionId)}", cancellationToken);

    /// <summary>
    /// Asks the server to open the patient's dossier on the doctor station.
    /// </summary>
    public Task OpenOnDoctorAsync(int patientId, CancellationToken cancellationToken = default) =>
        api.PostAsync(PatientRoute(patientId) + OpenOnDoctorSegment, cancellationToken);

    /// <summary>
    /// Searches the dental acts catalogue by act code or description.
    /// </summary>
    public async Task<IReadOnlyList<DentalActDto>> SearchDentalActsAsync(string query, CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<DentalActDto>>(DentalActsRoute + BuildQueryFilter(query), cancellationToken);

    /// <summary>
    /// Reads the full practitioners catalogue, including inactive entries.
    /// </summary>
    public async Task<IReadOnlyList<PractitionerDto>> GetPractitionersAsync(CancellationToken cancellationToken = default) =>
        await api.GetAsync<List<PractitionerDto>>(PractitionersRoute, cancellationToken);

    /// <summary>
    /// Reads the wilayas catalogue, fetched once and cached for the rest of the session.
    /// </summary>
    public async Task<IReadOnlyList<WilayaDto>> GetWilayasAsync(CancellationToken cancellationToken = default) =>
        _wilayas ??= await api.GetAsync<List<WilayaDto>>(WilayasRoute, cancellationToken);

    /// <summary>
    /// Builds the detail route of one patient by its clinical identifier.
    /// </summary>
    private static string PatientRoute(int patientId) => $"{PatientsRoute}/{ToRouteValue(patientId)}";

    /// <summary>
    /// Builds the detail route of one patient odontogram tooth by FDI number.
    /// </summary>
    private static string ToothRoute(int patientId, int fdiNumber) =>
        $"{PatientRoute(patientId)}{TeethSegment}{fdiNumber.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Builds the detail route of one treatment plan by its clinical identifier.
    /// </summary>
    private static string TreatmentPlanRoute(int treatmentPlanId) => $"{TreatmentPlansRoute}/{ToRouteValue(treatmentPlanId)}";

    /// <summary>
    /// Formats a whole value using the same invariant culture as the rest of the API contract.
    /// </summary>
    private static string ToRouteValue(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the patient search route with pagination, selecting the full-text search whenever a
    /// non-blank query is supplied; blank queries list every patient.
    /// </summary>
    private static string BuildSearchRoute(string query, int page, int pageSize)
    {
        // Pagination comes first so the optional search term can always be appended with '&'
        // without checking for an existing '?'. Both values use the invariant culture so digits
        // and any minus sign stay plain ASCII whatever the UI culture is. No clamping happens
        // here: zero or negative values go to the server unchanged, so range rules belong to the
        // server. For example, page 2 and pageSize 25 give "/api/patients?page=2&pageSize=25".
        var route = $"{PatientsRoute}?page={ToRouteValue(page)}&pageSize={ToRouteValue(pageSize)}";
        // Null, empty and whitespace-only queries all leave out the q parameter, so the server
        // gets no filter and returns the unfiltered page. A non-blank query is sent untrimmed and
        // escaped with Uri.EscapeDataString. Without escaping, a '&' or '#' in a name would cut
        // the query string short, and a '+' could be read as a space. For example, "Ali B&Co"
        // becomes "q=Ali%20B%26Co". Surrounding spaces survive as %20, unlike the debtor search in
        // the payments client, which trims first.
        return string.IsNullOrWhiteSpace(query)
            ? route
            : $"{route}&q={Uri.EscapeDataString(query)}";
    }

    /// <summary>
    /// Builds a dental act catalogue query string, omitting the marker when the filter is blank.
    /// </summary>
    private static string BuildQueryFilter(string query) =>
        string.IsNullOrWhiteSpace(query)
            ? string.Empty
            : $"?q={Uri.EscapeDataString(query)}";
}
