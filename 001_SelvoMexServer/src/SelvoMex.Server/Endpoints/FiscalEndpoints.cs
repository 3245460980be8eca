/*
 * Registers the HTTP routes of the fiscal module (M15) and turns each request into one call on a
 * fiscal service, then into an HTTP result. MapFiscalEndpoints binds every route to a private
 * handler and tags it with a Read or Write permission on module M15. Minimal APIs then fill each
 * handler's parameters from route segments, the query string, the JSON body, dependency injection,
 * the HttpContext and the request's CancellationToken. Handlers that change data first build a
 * FiscalActionContext from the session through GetActionContext, and stop with a session-expired
 * problem when there is none. Every FiscalOperationResult is unwrapped the same way: Success gives
 * 200 with Value, and any other status goes to FiscalProblemResults.ToProblem.
 */
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Fiscal;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Routes M15 — Fiscalite (Profil Fiscal). Les actions d'ecriture
/// recoivent le contexte d'action (UserId + role + WorkstationId) de la session.
/// </summary>
public static class FiscalEndpoints
{
    /// <summary>
    /// Several constants serve two verbs on the same path, such as GET and POST on the profile
    /// route. Minimal APIs match verb and path together, so one string can back both handlers
    /// without a conflict.
    /// </summary>
    private const string ProfileRoute = "/api/fiscal/profile";
    private const string RevenueJournalRoute = "/api/fiscal/journal/revenue";
    private const string ExpenseJournalRoute = "/api/fiscal/journal/expenses";
    private const string ClosurePreviewRoute = "/api/fiscal/periods/close-preview";
    private const string CloseRoute = "/api/fiscal/periods/close";
    private const string AssetsRoute = "/api/fiscal/assets";
    private const string CalendarRoute = "/api/fiscal/calendar";
    private const string DeclarationsRoute = "/api/fiscal/declarations";
    private const string G50Route = "/api/fiscal/g50";
    private const string EmployeesRoute = "/api/fiscal/employees";
    private const string PayslipsRoute = "/api/fiscal/payslips";
    private const string SocialRecapRoute = "/api/fiscal/social-recap";
    private const string EventsRoute = "/api/fiscal/events";
    private const string EstimateRoute = "/api/fiscal/estimate";
    private const string SimulateRoute = "/api/fiscal/estimate/simulate";
    private const string CasnosRoute = "/api/fiscal/casnos";
    private const string ReferentialRoute = "/api/fiscal/referential";
    private const string AnnualRoute = "/api/fiscal/annual";
    private const string DashboardRoute = "/api/fiscal/dashboard";
    private const string ExportsRoute = "/api/fiscal/exports";
    /// <summary>
    /// Module code handed to every RequirePermission call below. Changing it moves the whole route
    /// set under another permission entry at once.
    /// </summary>
    private const string FiscalModule = "M15";

    /// <summary>
    /// Extension method run once at startup on the app's route builder. It only registers routes;
    /// handlers run later, per request. Each route pairs a verb and path with one handler and one
    /// access level. GET routes ask for Read and POST, PUT and DELETE ask for Write, with one
    /// exception: the simulation POST asks only for Read.
    /// </summary>
    public static void MapFiscalEndpoints(this IEndpointRouteBuilder app)
    {
        // Throws at startup if no route builder is given, before any route is registered.
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet(ProfileRoute, GetProfileAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(ProfileRoute, SaveProfileAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // The journal and closure-preview paths carry no route parameters. Their handlers' year
        // and month are therefore bound from the query string as year and month values. A missing
        // or non-integer value fails binding before the handler runs.
        app.MapGet(RevenueJournalRoute, GetRevenueJournalAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapGet(ExpenseJournalRoute, GetExpenseJournalAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapGet(ClosurePreviewRoute, GetClosurePreviewAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // Closing a month is a POST on its own path, separate from the GET preview above. Any
        // check that the preview was seen first belongs to the service, not to routing.
        app.MapPost(CloseRoute, CloseMonthAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        app.MapGet(AssetsRoute, GetAssetsAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(AssetsRoute, CreateAssetAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // The :int constraint means a non-numeric assetId does not match this route at all, so the
        // handler only ever receives an integer. The same holds for every {name:int} segment
        // below.
        app.MapPut("/api/fiscal/assets/{assetId:int}", UpdateAssetAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // Disposal is a POST on a sub-resource, not part of the PUT update. It carries its own
        // DisposeFixedAssetRequest body.
        app.MapPost("/api/fiscal/assets/{assetId:int}/dispose", DisposeAssetAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapDelete("/api/fiscal/assets/{assetId:int}", DeleteAssetAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Calendrier fiscal annuel.
        app.MapGet("/api/fiscal/calendar/{year:int}", GetCalendarAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // The literal 'generate' segment is POST-only and the {year:int} sibling is GET-only, so
        // the two never compete for one request.
        app.MapPost("/api/fiscal/calendar/generate", GenerateCalendarAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPost(EventsRoute, CreateEventAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPut("/api/fiscal/events/{eventId:int}", UpdateEventAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // Marking an event done is a POST whose body carries IsDone. The same route can therefore
        // set the flag or clear it.
        app.MapPost("/api/fiscal/events/{eventId:int}/done", SetEventDoneAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Declarations mensuelles (G 50).
        app.MapGet("/api/fiscal/g50/{year:int}/{month:int}", GetG50DraftAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(G50Route, GenerateG50Async)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // Here the single integer segment is a year. The routes below use the same position for a
        // declarationId followed by another literal segment, and that extra segment keeps them
        // apart.
        app.MapGet("/api/fiscal/declarations/{year:int}", ListDeclarationsAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapGet("/api/fiscal/declarations/{declarationId:int}/lines", GetDeclarationLinesAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // Filing and payment are separate transitions, each with its own route and a
        // MarkDeclarationRequest body. The order in which they are accepted is decided by the
        // service.
        app.MapPost("/api/fiscal/declarations/{declarationId:int}/filed", MarkFiledAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPost("/api/fiscal/declarations/{declarationId:int}/paid", MarkPaidAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Paie / contributions sociales.
        app.MapGet(EmployeesRoute, GetEmployeesAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(EmployeesRoute, CreateEmployeeAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPut("/api/fiscal/employees/{employeeId:int}", UpdateEmployeeAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // Year and month are path segments here, unlike the journal routes, so both must appear in
        // the URL.
        app.MapGet("/api/fiscal/payslips/{year:int}/{month:int}", GetPayslipsAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost("/api/fiscal/payslips/validate", ValidatePayslipAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapGet("/api/fiscal/social-recap/{year:int}", GetSocialRecapAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(SocialRecapRoute, GenerateSocialRecapAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Estimation de l'impot et cotisations CASNOS.
        app.MapGet("/api/fiscal/estimate/{year:int}", GetEstimateAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // This POST requires only Read, and its handler takes no HttpContext. A simulation runs
        // from the request body alone with no session actor, so callers with read access can use
        // it.
        app.MapPost(SimulateRoute, SimulateEstimateAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapGet("/api/fiscal/casnos/{year:int}", GetCasnosAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(CasnosRoute, GenerateCasnosAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        // Payment takes the year from the path and the payment details from the body, and both are
        // forwarded together.
        app.MapPost("/api/fiscal/casnos/{year:int}/pay", PayCasnosAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Referentiel fiscal (parametres + bareme IRG annuel / bareme IRG salaires).
        app.MapGet(ReferentialRoute, GetReferentialAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // Three separate write routes update the referential: single parameters, the annual IRG
        // scale and the salary IRG scale. Each has its own request type.
        app.MapPost("/api/fiscal/referential/parameters", SaveParameterAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPost("/api/fiscal/referential/irg-annual", SaveAnnualScaleAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
        app.MapPost("/api/fiscal/referential/irg-salary", ImportSalaryScaleAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Declarations annuelles.
        app.MapGet("/api/fiscal/annual/{year:int}", GetAnnualDraftsAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(AnnualRoute, GenerateAnnualAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);

        // Tableau de bord + exports fiscaux.
        app.MapGet("/api/fiscal/dashboard/{year:int}", GetDashboardAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        // from and to are DateOnly query values. The literal 'content' segment cannot satisfy the
        // int constraint of the next route, so the two never clash whatever their order.
        app.MapGet("/api/fiscal/exports/content", GetExportContentAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapGet("/api/fiscal/exports/{year:int}", ListExportsAsync)
            .RequirePermission(FiscalModule, AccessLevel.Read);
        app.MapPost(ExportsRoute, RecordExportAsync)
            .RequirePermission(FiscalModule, AccessLevel.Write);
    }

    /// <summary>
    /// Read handlers like this one pass the route value straight to the service and wrap the
    /// returned DTO in 200. They do not look at the session; access rests on the Read permission
    /// attached at registration.
    /// </summary>
    private static async Task<IResult> GetDashboardAsync(
        int year,
        IFiscalDashboardService dashboard,
        CancellationToken cancellationToken)
    {
        FiscalDashboardDto result = await dashboard.GetAsync(year, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// Both bounds are parsed from the query string as DateOnly, and a value that does not parse
    /// fails binding. Checks on the range itself are left to GetContentAsync, whose status decides
    /// the response.
    /// </summary>
    private static async Task<IResult> GetExportContentAsync(
        DateOnly from,
        DateOnly to,
        IFiscalExportService exports,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<FiscalExportContentDto> result = await exports.GetContentAsync(from, to, cancellationToken);
        // Only Success yields 200 with Value. Every other status is handed to ToProblem, which
        // chooses the problem response, so Value is never serialized on failure.
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// This returns the list as is. An empty list is still a 200 with an empty JSON array, since
    /// there is no status to inspect.
    /// </summary>
    private static async Task<IResult> ListExportsAsync(
        int year,
        IFiscalExportService exports,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ExportBatchRowDto> rows = await exports.ListAsync(year, cancellationToken);
        return Results.Ok(rows);
    }

    private static async Task<IResult> RecordExportAsync(
        RecordExportRequest request,
        IFiscalExportService exports,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // Write handlers read the session before calling the service. With no ticket they return
        // SessionExpired, and the service call below never runs, so the request body is not acted
        // on.
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The action context tells the service which user, role and workstation performed the
        // write, alongside the request body.
        FiscalOperationResult<ExportBatchRowDto> result =
            await exports.RecordAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Computes the year's annual drafts and only reads. GenerateAnnualAsync below is the write
    /// counterpart and needs a session.
    /// </summary>
    private static async Task<IResult> GetAnnualDraftsAsync(
        int year,
        IDeclarationService declarations,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<AnnualDeclarationSetDto> result =
            await declarations.ComputeAnnualDraftsAsync(year, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GenerateAnnualAsync(
        GenerateAnnualRequest request,
        IDeclarationService declarations,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The created declaration comes back as a DeclarationRowDto. ListDeclarationsAsync returns
        // rows of the same shape for a year.
        FiscalOperationResult<DeclarationRowDto> result =
            await declarations.GenerateAnnualAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// includeClosed is an optional query flag, null when absent. The ?? below turns that into
    /// false, so the service receives true only when the caller passes it explicitly.
    /// </summary>
    private static async Task<IResult> GetReferentialAsync(
        bool? includeClosed,
        ITaxReferentialService referential,
        CancellationToken cancellationToken)
    {
        TaxReferentialDto result = await referential.GetAsync(includeClosed ?? false, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> SaveParameterAsync(
        SaveTaxParameterRequest request,
        ITaxReferentialService referential,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<TaxParameterRowDto> result =
            await referential.SaveParameterAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Both IRG scale writes return a bare int rather than a DTO, sent as the 200 body. Its meaning
    /// is defined by the service.
    /// </summary>
    private static async Task<IResult> SaveAnnualScaleAsync(
        SaveIrgScaleRequest request,
        ITaxReferentialService referential,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<int> result = await referential.SaveAnnualScaleAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ImportSalaryScaleAsync(
        ImportIrgSalaryScaleRequest request,
        ITaxReferentialService referential,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<int> result = await referential.ImportSalaryScaleAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// The estimate comes from the year alone. SimulateEstimateAsync returns the same
    /// FiscalEstimateDto from a request body, so a client can render either result the same way.
    /// </summary>
    private static async Task<IResult> GetEstimateAsync(
        int year,
        IFiscalEstimateService estimates,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<FiscalEstimateDto> result = await estimates.GetEstimateAsync(year, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// No action context is built here, in line with the Read permission on this route. The
    /// simulation is computed from the body and nothing identifies the caller to the service.
    /// </summary>
    private static async Task<IResult> SimulateEstimateAsync(
        SimulateEstimateRequest request,
        IFiscalEstimateService estimates,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<FiscalEstimateDto> result = await estimates.SimulateAsync(request, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Reading, generating and paying CASNOS all return CasnosDto, so the three routes answer with
    /// one shape.
    /// </summary>
    private static async Task<IResult> GetCasnosAsync(
        int year,
        IFiscalEstimateService estimates,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<CasnosDto> result = await estimates.GetCasnosAsync(year, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GenerateCasnosAsync(
        GenerateCasnosRequest request,
        IFiscalEstimateService estimates,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<CasnosDto> result = await estimates.GenerateCasnosAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// The year is bound from the path and the request from the JSON body. Both reach the service
    /// with the action context.
    /// </summary>
    private static async Task<IResult> PayCasnosAsync(
        int year,
        PayCasnosRequest request,
        IFiscalEstimateService estimates,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<CasnosDto> result = await estimates.PayCasnosAsync(year, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Same optional-flag pattern as includeClosed: an absent includeInactive becomes false before
    /// the service call.
    /// </summary>
    private static async Task<IResult> GetEmployeesAsync(
        bool? includeInactive,
        IPayrollService payroll,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<EmployeeDto> employees = await payroll.GetEmployeesAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(employees);
    }

    private static async Task<IResult> CreateEmployeeAsync(
        SaveEmployeeRequest request,
        IPayrollService payroll,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<EmployeeDto> result = await payroll.CreateEmployeeAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Create and update share SaveEmployeeRequest; update adds employeeId from the path. An
    /// unknown id can only surface through the result status, since this handler has no branch of
    /// its own for it.
    /// </summary>
    private static async Task<IResult> UpdateEmployeeAsync(
        int employeeId,
        SaveEmployeeRequest request,
        IPayrollService payroll,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<EmployeeDto> result =
            await payroll.UpdateEmployeeAsync(employeeId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// On success Value is a list of payslips for the month, serialized as a JSON array.
    /// </summary>
    private static async Task<IResult> GetPayslipsAsync(
        int year,
        int month,
        IPayrollService payroll,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<IReadOnlyList<PayslipDto>> result =
            await payroll.GetMonthAsync(year, month, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// quarter is an optional query value. Unlike the bool flags, it is not defaulted: when absent
    /// it reaches the service as null.
    /// </summary>
    private static async Task<IResult> GetSocialRecapAsync(
        int year,
        int? quarter,
        IPayrollService payroll,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<SocialRecapDto> result =
            await payroll.GetSocialRecapAsync(year, quarter, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// The social recap is generated as a declaration and returns a DeclarationRowDto, the same row
    /// type used by the G 50 and annual routes.
    /// </summary>
    private static async Task<IResult> GenerateSocialRecapAsync(
        GenerateSocialRecapRequest request,
        IPayrollService payroll,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<DeclarationRowDto> result =
            await payroll.GenerateSocialRecapAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Validation is a write even though it creates no new resource, so it needs a session like the
    /// others.
    /// </summary>
    private static async Task<IResult> ValidatePayslipAsync(
        ValidatePayslipRequest request,
        IPayrollService payroll,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<PayslipDto> result = await payroll.ValidateAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Computing the G 50 draft only reads and needs no session. GenerateG50Async below is the
    /// write that turns a month into a declaration row.
    /// </summary>
    private static async Task<IResult> GetG50DraftAsync(
        int year,
        int month,
        IDeclarationService declarations,
        CancellationToken cancellationToken)
    {
        FiscalOperationResult<G50DraftDto> result =
            await declarations.ComputeG50DraftAsync(year, month, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GenerateG50Async(
        GenerateG50Request request,
        IDeclarationService declarations,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<DeclarationRowDto> result =
            await declarations.GenerateG50Async(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Returns every declaration row for the year with no status check. An empty year is a 200 with
    /// an empty array.
    /// </summary>
    private static async Task<IResult> ListDeclarationsAsync(
        int year,
        IDeclarationService declarations,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<DeclarationRowDto> rows = await declarations.ListAsync(year, cancellationToken);
        return Results.Ok(rows);
    }

    /// <summary>
    /// Returns whatever list GetLinesAsync gives, always as 200. This handler has no not-found
    /// branch for an unknown declarationId.
    /// </summary>
    private static async Task<IResult> GetDeclarationLinesAsync(
        int declarationId,
        IDeclarationService declarations,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<G50LineDto> lines = await declarations.GetLinesAsync(declarationId, cancellationToken);
        return Results.Ok(lines);
    }

    /// <summary>
    /// The declarationId comes from the path and the details from the MarkDeclarationRequest body.
    /// The service decides whether the declaration may move to filed.
    /// </summary>
    private static async Task<IResult> MarkFiledAsync(
        int declarationId,
        MarkDeclarationRequest request,
        IDeclarationService declarations,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<DeclarationRowDto> result =
            await declarations.MarkFiledAsync(declarationId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Same shape as MarkFiledAsync but calls MarkPaidAsync. Both return the declaration row after
    /// the call.
    /// </summary>
    private static async Task<IResult> MarkPaidAsync(
        int declarationId,
        MarkDeclarationRequest request,
        IDeclarationService declarations,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<DeclarationRowDto> result =
            await declarations.MarkPaidAsync(declarationId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Returns the year's calendar DTO directly, with no operation status to check.
    /// </summary>
    private static async Task<IResult> GetCalendarAsync(
        int year,
        IFiscalCalendarService calendar,
        CancellationToken cancellationToken)
    {
        FiscalCalendarDto result = await calendar.GetCalendarAsync(year, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// The year to generate travels in the request body, not the path, unlike GetCalendarAsync.
    /// </summary>
    private static async Task<IResult> GenerateCalendarAsync(
        GenerateCalendarRequest request,
        IFiscalCalendarService calendar,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<GenerateCalendarResultDto> result =
            await calendar.GenerateYearAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Creates one calendar event from the body, next to the bulk year generation above.
    /// </summary>
    private static async Task<IResult> CreateEventAsync(
        CreateFiscalEventRequest request,
        IFiscalCalendarService calendar,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FiscalEventDto> result = await calendar.CreateEventAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Update takes the event id from the path and the new values from UpdateFiscalEventRequest.
    /// </summary>
    private static async Task<IResult> UpdateEventAsync(
        int eventId,
        UpdateFiscalEventRequest request,
        IFiscalCalendarService calendar,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FiscalEventDto> result =
            await calendar.UpdateEventAsync(eventId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Only request.IsDone is forwarded to the service. Any other member the body type may carry is
    /// ignored here.
    /// </summary>
    private static async Task<IResult> SetEventDoneAsync(
        int eventId,
        SetFiscalEventDoneRequest request,
        IFiscalCalendarService calendar,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FiscalEventDto> result =
            await calendar.SetDoneAsync(eventId, request.IsDone, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Journal handlers take year and month from the query string and return their DTO directly as
    /// 200.
    /// </summary>
    private static async Task<IResult> GetRevenueJournalAsync(
        int year,
        int month,
        IFiscalPeriodService periods,
        CancellationToken cancellationToken)
    {
        FiscalRevenueJournalDto result = await periods.GetRevenueJournalAsync(year, month, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetExpenseJournalAsync(
        int year,
        int month,
        IFiscalPeriodService periods,
        CancellationToken cancellationToken)
    {
        FiscalExpenseJournalDto result = await periods.GetExpenseJournalAsync(year, month, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// The preview only reads. Closing is the separate write in CloseMonthAsync, which takes its
    /// period from the body rather than the query string.
    /// </summary>
    private static async Task<IResult> GetClosurePreviewAsync(
        int year,
        int month,
        IFiscalPeriodService periods,
        CancellationToken cancellationToken)
    {
        MonthClosurePreviewDto result = await periods.GetClosurePreviewAsync(year, month, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// The year and month of the closure come inside CloseMonthRequest, so the session check
    /// happens before the service ever sees them.
    /// </summary>
    private static async Task<IResult> CloseMonthAsync(
        CloseMonthRequest request,
        IFiscalPeriodService periods,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<CloseMonthResultDto> result =
            await periods.CloseMonthAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Lists every asset the service returns, with no filter parameter at all.
    /// </summary>
    private static async Task<IResult> GetAssetsAsync(
        IFixedAssetService assets,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<FixedAssetDto> result = await assets.GetAssetsAsync(cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// Create and update share SaveFixedAssetRequest. Update also takes assetId from the path.
    /// </summary>
    private static async Task<IResult> CreateAssetAsync(
        SaveFixedAssetRequest request,
        IFixedAssetService assets,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FixedAssetDto> result = await assets.CreateAssetAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> UpdateAssetAsync(
        int assetId,
        SaveFixedAssetRequest request,
        IFixedAssetService assets,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FixedAssetDto> result =
            await assets.UpdateAssetAsync(assetId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    private static async Task<IResult> DisposeAssetAsync(
        int assetId,
        DisposeFixedAssetRequest request,
        IFixedAssetService assets,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FixedAssetDto> result =
            await assets.DisposeAssetAsync(assetId, request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Delete binds no body. On success it answers 204 No Content and drops the bool Value;
    /// failures still go through ToProblem.
    /// </summary>
    private static async Task<IResult> DeleteAssetAsync(
        int assetId,
        IFixedAssetService assets,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<bool> result = await assets.DeleteAssetAsync(assetId, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.NoContent()
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Reads the profile list with no parameters besides the cancellation token.
    /// </summary>
    private static async Task<IResult> GetProfileAsync(
        IFiscalProfileService fiscal,
        CancellationToken cancellationToken)
    {
        FiscalProfileListDto result = await fiscal.GetProfileAsync(cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// Saving returns the whole FiscalProfileListDto, the same type the GET route returns, rather
    /// than a single row.
    /// </summary>
    private static async Task<IResult> SaveProfileAsync(
        SaveFiscalProfileRequest request,
        IFiscalProfileService fiscal,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        FiscalActionContext? action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        FiscalOperationResult<FiscalProfileListDto> result =
            await fiscal.SaveProfileAsync(request, action, cancellationToken);
        return result.Status == FiscalOperationStatus.Success
            ? Results.Ok(result.Value)
            : FiscalProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Turns the session ticket on HttpContext into the service-side FiscalActionContext. It
    /// returns null when GetSession finds no ticket, which every write handler treats as an expired
    /// session. Exactly three ticket fields are copied: UserId, Role and WorkstationId, so nothing
    /// else on the ticket reaches the services.
    /// </summary>
    private static FiscalActionContext? GetActionContext(HttpContext context)
    {
        SelvoMex.Services.Security.SessionTicket? ticket = context.GetSession();
        return ticket is null
            ? null
            : new FiscalActionContext(ticket.UserId, ticket.Role, ticket.WorkstationId);
    }
}
