/*
 * Maps medication, prescription and prescription-template operations onto HTTP calls by building
 * relative routes and handing them, with any request body, to the shared ApiClient. Fixed route
 * constants are combined with static helpers that append an invariant-culture id, a trailing
 * action segment or a query string, so the injected ApiClient is the only state. Reads use GET,
 * creates and actions use POST, edits use PUT and deactivation uses DELETE. No argument is
 * validated here; ids, page numbers and sizes go into the route as received.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.App.Services.Api;

public sealed class PrescriptionsApiClient : IPrescriptionsApiClient
{
    /// <summary>
    /// Base path shared by medication search, creation and the per-id routes; the catalog and
    /// dose-rule routes extend it with the segments below.
    /// </summary>
    private const string MedicationsRoute = "/api/medications";
    private const string PrescriptionsRoute = "/api/prescriptions";
    private const string TemplatesRoute = "/api/prescription-templates";
    private const string CatalogSegment = "/catalog";
    private const string DoseRulesSegment = "/dose-rules";
    private const string AlertsSegment = "/alerts";
    /// <summary>
    /// Appended after a template id, so applying template 5 posts to
    /// /api/prescription-templates/5/apply.
    /// </summary>
    private const string ApplySegment = "/apply";

    /// <summary>
    /// Injected once and used by every call.
    /// </summary>
    private readonly ApiClient _api;

    public PrescriptionsApiClient(ApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<MedicationDto>> SearchMedicationsAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        // A null or blank query yields an empty suffix, so the call becomes a plain GET of
        // /api/medications.
        var route = MedicationsRoute + BuildQueryFilter(query);
        // Awaited because Task<List<T>> does not convert to Task<IReadOnlyList<T>>; the awaited
        // list is returned through the read-only interface instead.
        return await _api.GetAsync<List<MedicationDto>>(route, cancellationToken);
    }

    public async Task<PagedResult<MedicationDto>> GetMedicationCatalogAsync(
        string? query,
        bool includeInactive,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        return await _api.GetAsync<PagedResult<MedicationDto>>(
            BuildCatalogRoute(query, includeInactive, page, pageSize), cancellationToken);
    }

    public Task<MedicationDto> CreateMedicationAsync(CreateMedicationRequest request, CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<CreateMedicationRequest, MedicationDto>(
            MedicationsRoute, request, cancellationToken);
    }

    public Task DeactivateMedicationAsync(int medicationId, CancellationToken cancellationToken = default)
    {
        return _api.DeleteAsync(
            MedicationRoute(medicationId), cancellationToken);
    }

    public async Task<IReadOnlyList<DoseCalculatorRuleDto>> GetDoseRulesForMedicationAsync(
        int medicationId,
        CancellationToken cancellationToken = default)
    {
        // Dose rules hang off one medication's route, e.g. id 12 gives
        // /api/medications/12/dose-rules.
        return await _api.GetAsync<List<DoseCalculatorRuleDto>>(
            MedicationRoute(medicationId) + DoseRulesSegment, cancellationToken);
    }

    public Task<PrescriptionAlertsDto> CheckAlertsAsync(
        CheckPrescriptionAlertsRequest request,
        CancellationToken cancellationToken = default)
    {
        // Alert checks are a POST carrying the request body to /api/prescriptions/alerts, not a
        // GET with query parameters.
        return _api.PostAsync<CheckPrescriptionAlertsRequest, PrescriptionAlertsDto>(
            PrescriptionsRoute + AlertsSegment, request, cancellationToken);
    }

    public async Task<PagedResult<PrescriptionListItemDto>> SearchPrescriptionsAsync(
        int? patientId,
        string? query,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        return await _api.GetAsync<PagedResult<PrescriptionListItemDto>>(
            BuildPrescriptionSearchRoute(patientId, query, page, pageSize), cancellationToken);
    }

    public Task<PrescriptionDto> GetPrescriptionAsync(int prescriptionId, CancellationToken cancellationToken = default)
    {
        return _api.GetAsync<PrescriptionDto>(
            PrescriptionRoute(prescriptionId), cancellationToken);
    }

    public Task<PrescriptionSaveResultDto> CreatePrescriptionAsync(
        CreatePrescriptionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Creation posts to the collection route, while UpdatePrescriptionAsync below uses PUT on
        // the id route.
        return _api.PostAsync<CreatePrescriptionRequest, PrescriptionSaveResultDto>(
            PrescriptionsRoute, request, cancellationToken);
    }

    public Task<PrescriptionSaveResultDto> UpdatePrescriptionAsync(
        int prescriptionId,
        UpdatePrescriptionRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PutAsync<UpdatePrescriptionRequest, PrescriptionSaveResultDto>(
            PrescriptionRoute(prescriptionId), request, cancellationToken);
    }

    public async Task<IReadOnlyList<PrescriptionTemplateListItemDto>> GetTemplatesAsync(
        CancellationToken cancellationToken = default)
    {
        return await _api.GetAsync<List<PrescriptionTemplateListItemDto>>(
            TemplatesRoute, cancellationToken);
    }

    public Task<PrescriptionTemplateDto> GetTemplateAsync(int templateId, CancellationToken cancellationToken = default)
    {
        return _api.GetAsync<PrescriptionTemplateDto>(
            TemplateRoute(templateId), cancellationToken);
    }

    public Task<PrescriptionTemplateDto> CreateTemplateAsync(
        SavePrescriptionTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<SavePrescriptionTemplateRequest, PrescriptionTemplateDto>(
            TemplatesRoute, request, cancellationToken);
    }

    public Task<PrescriptionTemplateDto> UpdateTemplateAsync(
        int templateId,
        SavePrescriptionTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PutAsync<SavePrescriptionTemplateRequest, PrescriptionTemplateDto>(
            TemplateRoute(templateId), request, cancellationToken);
    }

    public Task DeactivateTemplateAsync(int templateId, CancellationToken cancellationToken = default)
    {
        return _api.DeleteAsync(TemplateRoute(templateId), cancellationToken);
    }

    public Task<PrescriptionTemplateApplicationDto> ApplyTemplateAsync(
        int templateId,
        ApplyPrescriptionTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        // Applying a template is a POST with its own request body, and the result type differs
        // from the template itself.
        return _api.PostAsync<ApplyPrescriptionTemplateRequest, PrescriptionTemplateApplicationDto>(
            TemplateRoute(templateId) + ApplySegment, request, cancellationToken);
    }

    private static string MedicationRoute(int medicationId) =>
        MedicationsRoute + "/" + ToRouteValue(medicationId);

    private static string PrescriptionRoute(int prescriptionId) =>
        PrescriptionsRoute + "/" + ToRouteValue(prescriptionId);

    private static string TemplateRoute(int templateId) =>
        TemplatesRoute + "/" + ToRouteValue(templateId);

    /// <summary>
    /// Example: query "ibu fen", includeInactive false, page 2, pageSize 20 gives
    /// /api/medications/catalog?page=2&amp;pageSize=20&amp;includeInactive=false&amp;q=ibu%20fen.
    /// </summary>
    private static string BuildCatalogRoute(string? query, bool includeInactive, int page, int pageSize)
    {
        // Paging and includeInactive are always written, so the first parameter can take '?'
        // unconditionally and every later one '&'.
        var route = MedicationsRoute + CatalogSegment
            + "?page=" + ToRouteValue(page)
            + "&pageSize=" + ToRouteValue(pageSize)
            + "&includeInactive=" + (includeInactive ? "true" : "false");

        // Blank queries are left out rather than sent as an empty q; non-blank ones are escaped
        // but not trimmed, so surrounding spaces are sent as %20.
        if (!string.IsNullOrWhiteSpace(query))
            route += "&q=" + Uri.EscapeDataString(query);

        return route;
    }

    private static string BuildPrescriptionSearchRoute(int? patientId, string? query, int page, int pageSize)
    {
        // Unlike the catalog route there is no includeInactive flag here.
        var route = PrescriptionsRoute + "?page=" + ToRouteValue(page) + "&pageSize=" + ToRouteValue(pageSize);

        // The pattern binds the id only when patientId has a value; null leaves the parameter out.
        // Example: patient 7, query "amox", page 1, size 25 gives
        // /api/prescriptions?page=1&pageSize=25&patientId=7&q=amox.
        if (patientId is { } id)
            route += "&patientId=" + ToRouteValue(id);

        if (!string.IsNullOrWhiteSpace(query))
            route += "&q=" + Uri.EscapeDataString(query);

        return route;
    }

    /// <summary>
    /// Used only by the unpaged medication search; it must supply the '?' itself because no
    /// parameter comes before it.
    /// </summary>
    private static string BuildQueryFilter(string? query)
    {
        if (!string.IsNullOrWhiteSpace(query))
            return "?q=" + Uri.EscapeDataString(query);

        return string.Empty;
    }

    /// <summary>
    /// Invariant formatting keeps ids and paging numbers as plain digits with a '-' sign whatever
    /// the current culture is.
    /// </summary>
    private static string ToRouteValue(int value) =>
        value.ToString(CultureInfo.InvariantCulture);
}
