/*
 * Maps each fiscal-module operation of IFiscalApiClient onto one HTTP call through the shared
 * ApiClient, so every method is a single expression that builds a route and forwards the request
 * body and cancellation token. Reads go through GetAsync, creations and state changes through
 * PostAsync, replacements through PutAsync and removal through DeleteAsync, each typed with the
 * DTO it expects back. Routes are built from the constant bases plus identifiers, years or months,
 * appended as path segments or query parameters and formatted with the invariant culture. The
 * class holds no state beyond the ApiClient reference, and the client itself requires no call to
 * run before another.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client HTTP pour le module fiscal — profil, journaux des recettes et des dépenses,
/// aperçu et clôture mensuelle, immobilisations, calendrier, déclarations, paie,
/// estimations, référentiel et exports. La source de vérité est l'API ; ce client
/// en reste volontairement fin.
/// </summary>
public sealed class FiscalApiClient : IFiscalApiClient
{
    /// <summary>
    /// Base paths for the API's fiscal endpoints; methods append ids, years, months or action
    /// segments such as /dispose or /done to them. A few endpoints, like calendar generation or
    /// payslip validation, are written as full literals at their call site instead.
    /// </summary>
    private const string ProfileRoute = "/api/fiscal/profile";
    private const string RevenueJournalRoute = "/api/fiscal/journal/revenue";
    private const string ExpenseJournalRoute = "/api/fiscal/journal/expenses";
    private const string ClosurePreviewRoute = "/api/fiscal/periods/close-preview";
    private const string CloseRoute = "/api/fiscal/periods/close";
    private const string AssetsRoute = "/api/fiscal/assets";
    private const string CalendarRoute = "/api/fiscal/calendar";
    private const string EventsRoute = "/api/fiscal/events";
    private const string G50Route = "/api/fiscal/g50";
    private const string DeclarationsRoute = "/api/fiscal/declarations";
    private const string EmployeesRoute = "/api/fiscal/employees";
    private const string PayslipsRoute = "/api/fiscal/payslips";
    private const string SocialRecapRoute = "/api/fiscal/social-recap";
    private const string EstimateRoute = "/api/fiscal/estimate";
    private const string CasnosRoute = "/api/fiscal/casnos";
    private const string AnnualRoute = "/api/fiscal/annual";
    private const string ReferentialRoute = "/api/fiscal/referential";
    private const string DashboardRoute = "/api/fiscal/dashboard";
    private const string ExportsRoute = "/api/fiscal/exports";

    /// <summary>
    /// Sole dependency and only field; every request, including its serialization and error
    /// handling, is delegated to this instance.
    /// </summary>
    private readonly ApiClient _api;

    public FiscalApiClient(ApiClient api)
    {
        // The reference is stored as given, with no null check, so a null ApiClient only fails on
        // the first call.
        _api = api;
    }

    public Task<FiscalProfileListDto> GetProfileAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalProfileListDto>(ProfileRoute, cancellationToken);

    public Task<FiscalProfileListDto> SaveProfileAsync(
        SaveFiscalProfileRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveFiscalProfileRequest, FiscalProfileListDto>(ProfileRoute, request, cancellationToken);

    /// <summary>
    /// The year and month travel as query parameters via MonthRoute, so month 3 gives a route
    /// ending in ?year={year}&amp;month=3.
    /// </summary>
    public Task<FiscalRevenueJournalDto> GetRevenueJournalAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalRevenueJournalDto>(MonthRoute(RevenueJournalRoute, year, month), cancellationToken);

    public Task<FiscalExpenseJournalDto> GetExpenseJournalAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalExpenseJournalDto>(MonthRoute(ExpenseJournalRoute, year, month), cancellationToken);

    public Task<MonthClosurePreviewDto> GetClosurePreviewAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default) =>
        _api.GetAsync<MonthClosurePreviewDto>(MonthRoute(ClosurePreviewRoute, year, month), cancellationToken);

    /// <summary>
    /// Closing is a POST to a separate route from the preview; this client does not require
    /// GetClosurePreviewAsync to be called first.
    /// </summary>
    public Task<CloseMonthResultDto> CloseMonthAsync(
        CloseMonthRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<CloseMonthRequest, CloseMonthResultDto>(CloseRoute, request, cancellationToken);

    public Task<IReadOnlyList<FixedAssetDto>> GetAssetsAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<FixedAssetDto>>(AssetsRoute, cancellationToken);

    public Task<FixedAssetDto> CreateAssetAsync(SaveFixedAssetRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveFixedAssetRequest, FixedAssetDto>(AssetsRoute, request, cancellationToken);

    /// <summary>
    /// The asset id becomes a path segment, so id 42 targets /api/fiscal/assets/42 with a PUT
    /// carrying the full save request.
    /// </summary>
    public Task<FixedAssetDto> UpdateAssetAsync(int assetId, SaveFixedAssetRequest request, CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveFixedAssetRequest, FixedAssetDto>(Invariant($"{AssetsRoute}/{assetId}"), request, cancellationToken);

    /// <summary>
    /// Disposal is a POST to an action sub-path of the asset rather than a PUT or DELETE, and it
    /// returns the updated asset.
    /// </summary>
    public Task<FixedAssetDto> DisposeAssetAsync(int assetId, DisposeFixedAssetRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<DisposeFixedAssetRequest, FixedAssetDto>(Invariant($"{AssetsRoute}/{assetId}/dispose"), request, cancellationToken);

    /// <summary>
    /// Uses the same path as the update but returns a plain Task, so callers get no DTO back.
    /// </summary>
    public Task DeleteAssetAsync(int assetId, CancellationToken cancellationToken = default) =>
        _api.DeleteAsync(Invariant($"{AssetsRoute}/{assetId}"), cancellationToken);

    public Task<FiscalCalendarDto> GetCalendarAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalCalendarDto>(Invariant($"{CalendarRoute}/{year}"), cancellationToken);

    public Task<GenerateCalendarResultDto> GenerateCalendarAsync(GenerateCalendarRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<GenerateCalendarRequest, GenerateCalendarResultDto>("/api/fiscal/calendar/generate", request, cancellationToken);

    public Task<FiscalEventDto> CreateEventAsync(CreateFiscalEventRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<CreateFiscalEventRequest, FiscalEventDto>(EventsRoute, request, cancellationToken);

    public Task<FiscalEventDto> UpdateEventAsync(int eventId, UpdateFiscalEventRequest request, CancellationToken cancellationToken = default) =>
        _api.PutAsync<UpdateFiscalEventRequest, FiscalEventDto>(Invariant($"{EventsRoute}/{eventId}"), request, cancellationToken);

    /// <summary>
    /// Callers pass only the flag; the method wraps it in a SetFiscalEventDoneRequest body, so the
    /// same call both marks and unmarks an event.
    /// </summary>
    public Task<FiscalEventDto> SetEventDoneAsync(int eventId, bool isDone, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SetFiscalEventDoneRequest, FiscalEventDto>(
            Invariant($"{EventsRoute}/{eventId}/done"),
            new SetFiscalEventDoneRequest(isDone),
            cancellationToken);

    /// <summary>
    /// Unlike the journal routes, year and month here are path segments, so month 3 gives
    /// /api/fiscal/g50/{year}/3 with no zero padding.
    /// </summary>
    public Task<G50DraftDto> GetG50DraftAsync(int year, int month, CancellationToken cancellationToken = default) =>
        _api.GetAsync<G50DraftDto>(Invariant($"{G50Route}/{year}/{month}"), cancellationToken);

    public Task<DeclarationRowDto> GenerateG50Async(GenerateG50Request request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<GenerateG50Request, DeclarationRowDto>(G50Route, request, cancellationToken);

    public Task<IReadOnlyList<DeclarationRowDto>> GetDeclarationsAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<DeclarationRowDto>>(Invariant($"{DeclarationsRoute}/{year}"), cancellationToken);

    /// <summary>
    /// Filed and paid marks share MarkDeclarationRequest and differ only in the final /filed or
    /// /paid segment of the path.
    /// </summary>
    public Task<DeclarationRowDto> MarkDeclarationFiledAsync(int declarationId, DateOnly markedOn, CancellationToken cancellationToken = default) =>
        _api.PostAsync<MarkDeclarationRequest, DeclarationRowDto>(
            Invariant($"{DeclarationsRoute}/{declarationId}/filed"),
            new MarkDeclarationRequest(markedOn), cancellationToken);

    public Task<DeclarationRowDto> MarkDeclarationPaidAsync(int declarationId, DateOnly markedOn, CancellationToken cancellationToken = default) =>
        _api.PostAsync<MarkDeclarationRequest, DeclarationRowDto>(
            Invariant($"{DeclarationsRoute}/{declarationId}/paid"),
            new MarkDeclarationRequest(markedOn), cancellationToken);

    /// <summary>
    /// The bool is interpolated through its default ToString, so the query reads
    /// includeInactive=True or includeInactive=False.
    /// </summary>
    public Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(bool includeInactive = false, CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<EmployeeDto>>(Invariant($"{EmployeesRoute}?includeInactive={includeInactive}"), cancellationToken);

    public Task<EmployeeDto> CreateEmployeeAsync(SaveEmployeeRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveEmployeeRequest, EmployeeDto>(EmployeesRoute, request, cancellationToken);

    public Task<EmployeeDto> UpdateEmployeeAsync(int employeeId, SaveEmployeeRequest request, CancellationToken cancellationToken = default) =>
        _api.PutAsync<SaveEmployeeRequest, EmployeeDto>(Invariant($"{EmployeesRoute}/{employeeId}"), request, cancellationToken);

    /// <summary>
    /// Payslips are listed by year and month as path segments, in the same shape as the G50 draft
    /// route.
    /// </summary>
    public Task<IReadOnlyList<PayslipDto>> GetPayslipsAsync(int year, int month, CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<PayslipDto>>(Invariant($"{PayslipsRoute}/{year}/{month}"), cancellationToken);

    public Task<PayslipDto> ValidatePayslipAsync(ValidatePayslipRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<ValidatePayslipRequest, PayslipDto>("/api/fiscal/payslips/validate", request, cancellationToken);

    /// <summary>
    /// A null quarter omits the query string, so the whole year is requested; quarter 2 appends
    /// ?quarter=2 to the year path.
    /// </summary>
    public Task<SocialRecapDto> GetSocialRecapAsync(int year, int? quarter, CancellationToken cancellationToken = default) =>
        _api.GetAsync<SocialRecapDto>(
            quarter is { } q ? Invariant($"{SocialRecapRoute}/{year}?quarter={q}") : Invariant($"{SocialRecapRoute}/{year}"),
            cancellationToken);

    public Task<DeclarationRowDto> GenerateSocialRecapAsync(GenerateSocialRecapRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<GenerateSocialRecapRequest, DeclarationRowDto>(SocialRecapRoute, request, cancellationToken);

    public Task<FiscalEstimateDto> GetEstimateAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalEstimateDto>(Invariant($"{EstimateRoute}/{year}"), cancellationToken);

    public Task<FiscalEstimateDto> SimulateEstimateAsync(SimulateEstimateRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SimulateEstimateRequest, FiscalEstimateDto>("/api/fiscal/estimate/simulate", request, cancellationToken);

    public Task<CasnosDto> GetCasnosAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<CasnosDto>(Invariant($"{CasnosRoute}/{year}"), cancellationToken);

    public Task<CasnosDto> GenerateCasnosAsync(GenerateCasnosRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<GenerateCasnosRequest, CasnosDto>(CasnosRoute, request, cancellationToken);

    /// <summary>
    /// The year to pay goes in the path while the payment details travel in the request body.
    /// </summary>
    public Task<CasnosDto> PayCasnosAsync(int year, PayCasnosRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<PayCasnosRequest, CasnosDto>(Invariant($"{CasnosRoute}/{year}/pay"), request, cancellationToken);

    public Task<AnnualDeclarationSetDto> GetAnnualDeclarationsAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<AnnualDeclarationSetDto>(Invariant($"{AnnualRoute}/{year}"), cancellationToken);

    public Task<DeclarationRowDto> GenerateAnnualAsync(GenerateAnnualRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<GenerateAnnualRequest, DeclarationRowDto>(AnnualRoute, request, cancellationToken);

    /// <summary>
    /// Writes lowercase true or false explicitly rather than relying on bool's ToString, which
    /// would give True or False.
    /// </summary>
    public Task<TaxReferentialDto> GetReferentialAsync(bool includeClosed, CancellationToken cancellationToken = default) =>
        _api.GetAsync<TaxReferentialDto>(Invariant($"{ReferentialRoute}?includeClosed={(includeClosed ? "true" : "false")}"), cancellationToken);

    public Task<TaxParameterRowDto> SaveTaxParameterAsync(SaveTaxParameterRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveTaxParameterRequest, TaxParameterRowDto>("/api/fiscal/referential/parameters", request, cancellationToken);

    /// <summary>
    /// The response is deserialized directly as an int, not a DTO; the same holds for the
    /// salary-scale import below.
    /// </summary>
    public Task<int> SaveAnnualScaleAsync(SaveIrgScaleRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SaveIrgScaleRequest, int>("/api/fiscal/referential/irg-annual", request, cancellationToken);

    public Task<int> ImportSalaryScaleAsync(ImportIrgSalaryScaleRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<ImportIrgSalaryScaleRequest, int>("/api/fiscal/referential/irg-salary", request, cancellationToken);

    public Task<FiscalDashboardDto> GetFiscalDashboardAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalDashboardDto>(Invariant($"{DashboardRoute}/{year}"), cancellationToken);

    /// <summary>
    /// Both dates are formatted as yyyy-MM-dd, so month 3 day 5 gives 03 and 05 with zero padding;
    /// note that the until argument is sent under the query name to.
    /// </summary>
    public Task<FiscalExportContentDto> GetExportContentAsync(DateOnly from, DateOnly until, CancellationToken cancellationToken = default) =>
        _api.GetAsync<FiscalExportContentDto>(Invariant($"{ExportsRoute}/content?from={from:yyyy-MM-dd}&to={until:yyyy-MM-dd}"), cancellationToken);

    public Task<ExportBatchRowDto> RecordExportAsync(RecordExportRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<RecordExportRequest, ExportBatchRowDto>(ExportsRoute, request, cancellationToken);

    public Task<IReadOnlyList<ExportBatchRowDto>> ListExportsAsync(int year, CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<ExportBatchRowDto>>(Invariant($"{ExportsRoute}/{year}"), cancellationToken);

    /// <summary>
    /// Builds the query-string form shared by the revenue and expense journals and the closure
    /// preview, with year before month.
    /// </summary>
    private static string MonthRoute(string route, int year, int month) =>
        Invariant($"{route}?year={year}&month={month}");

    /// <summary>
    /// Formats the interpolation with the invariant culture so numbers and dates in routes do not
    /// change with the user's regional settings, for example a non-Gregorian calendar altering the
    /// yyyy in export dates.
    /// </summary>
    private static string Invariant(FormattableString value) =>
        FormattableString.Invariant(value);
}
