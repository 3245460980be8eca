/*
 * Exposes the prescription module over HTTP by mapping medication, dose-rule, dose-calculation,
 * alert, prescription and template routes onto IPrescriptionService. Every route carries a
 * permission requirement on one shared module code, at either View or Edit level. Read handlers
 * pass query values, with defaults filled in, straight to the service and answer 200, or 404 when
 * a lookup returns null. Handlers that change data first build an action context from the request
 * session and stop with a session-expired problem when there is none. Service results carry a
 * status: Success becomes 200 with the value, or 204 for deactivations, and every other status is
 * handed to PrescriptionProblemResults.
 */
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Prescriptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SelvoMex.Server.Endpoints;

public static class PrescriptionsEndpoints
{
    /// <summary>
    /// Every RequirePermission call below uses this one code, so changing it moves the whole route
    /// group under a different permission entry at once.
    /// </summary>
    private const string ModuleCode = "M04";
    private const string MedicationsRoute = "/api/medications";
    private const string DoseCalculatorRoute = "/api/dose-calculator";
    private const string PrescriptionsRoute = "/api/prescriptions";
    private const string TemplatesRoute = "/api/prescription-templates";

    /// <summary>
    /// Extension method that must run on the app's route builder during startup, or none of these
    /// routes exist. The {id:int} constraints keep non-numeric segments from matching a route, so a
    /// non-numeric id falls through to whatever other route matches, or to a 404.
    /// </summary>
    public static void MapPrescriptionsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(MedicationsRoute, SearchMedicationsAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapGet("/api/medications/catalog", GetMedicationCatalogAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapPost(MedicationsRoute, CreateMedicationAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapDelete("/api/medications/{id:int}", DeactivateMedicationAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapGet("/api/medications/{id:int}/dose-rules", GetDoseRulesForMedicationAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapGet($"{DoseCalculatorRoute}/rules", GetDoseRulesAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        // The doubled braces escape the interpolated string, so the route template receives a
        // literal {id:int} segment rather than an interpolated value.
        app.MapPut($"{DoseCalculatorRoute}/rules/{{id:int}}", UpdateDoseRuleAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        // A POST, but it needs only View permission and takes no action context, so the
        // calculation is not tied to a signed-in user beyond the permission check.
        app.MapPost($"{DoseCalculatorRoute}/compute", ComputeDoseAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        // Like compute, this POST needs only View permission and passes no session identity to the
        // service.
        app.MapPost("/api/prescriptions/alerts", CheckAlertsAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapGet(PrescriptionsRoute, SearchPrescriptionsAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapGet("/api/prescriptions/{id:int}", GetPrescriptionAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapPost(PrescriptionsRoute, CreatePrescriptionAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapPut("/api/prescriptions/{id:int}", UpdatePrescriptionAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapGet(TemplatesRoute, GetTemplatesAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapGet("/api/prescription-templates/{id:int}", GetTemplateAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
        app.MapPost(TemplatesRoute, CreateTemplateAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapPut("/api/prescription-templates/{id:int}", UpdateTemplateAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        app.MapDelete("/api/prescription-templates/{id:int}", DeactivateTemplateAsync)
            .RequirePermission(ModuleCode, AccessLevel.Edit);
        // Applying a template is a POST at View level and, unlike the other template routes,
        // passes no action context.
        app.MapPost("/api/prescription-templates/{id:int}/apply", ApplyTemplateAsync)
            .RequirePermission(ModuleCode, AccessLevel.View);
    }

    /// <summary>
    /// The search text may be null or absent and is forwarded as is; no default or trimming is
    /// applied here.
    /// </summary>
    private static async Task<IResult> SearchMedicationsAsync(
        IPrescriptionService prescriptionService,
        string? q,
        CancellationToken cancellationToken)
    {
        var result = await prescriptionService.SearchMedicationsAsync(q, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetMedicationCatalogAsync(
        IPrescriptionService prescriptionService,
        string? q,
        bool? includeInactive,
        int? page,
        int? pageSize,
        CancellationToken cancellationToken)
    {
        // Missing query values become includeInactive false, page 1 and pageSize 50. For example,
        // a bare GET of the catalog calls the service with (null, false, 1, 50). Supplied values
        // are not range-checked here, so page=0 or pageSize=100000 reach the service unchanged.
        var result = await prescriptionService.GetMedicationCatalogAsync(
            q,
            includeInactive ?? false,
            page ?? 1,
            pageSize ?? 50,
            cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> CreateMedicationAsync(
        CreateMedicationRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        // The session check comes before the service call, so no create is attempted without a
        // user, role and workstation to attach to it.
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await prescriptionService.CreateMedicationAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeactivateMedicationAsync(
        int id,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await prescriptionService.DeactivateMedicationAsync(id, actionContext, cancellationToken);
        // On success the response is 204 with no body; the result value is not returned, unlike
        // handlers that go through ToResult.
        return result.Status == PrescriptionOperationStatus.Success
            ? Results.NoContent()
            : PrescriptionProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GetDoseRulesForMedicationAsync(
        int id,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        // The result is returned as 200 whatever it holds; an unknown medication id does not
        // produce a 404 here.
        var result = await prescriptionService.GetDoseRulesForMedicationAsync(id, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetDoseRulesAsync(
        IPrescriptionService prescriptionService,
        bool? includeInactive,
        CancellationToken cancellationToken)
    {
        // Inactive rules are left out unless the caller explicitly passes includeInactive=true.
        var result = await prescriptionService.GetDoseRulesAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> UpdateDoseRuleAsync(
        int id,
        UpdateDoseCalculatorRuleRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The route id and the request body are passed separately; this handler does not check
        // them against each other.
        var result = await prescriptionService.UpdateDoseRuleAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ComputeDoseAsync(
        ComputeDoseRequest request,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        // Non-success statuses from the calculation become problem responses through ToResult,
        // just as for write operations.
        var result = await prescriptionService.ComputeDoseAsync(request, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> CheckAlertsAsync(
        CheckPrescriptionAlertsRequest request,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var result = await prescriptionService.CheckAlertsAsync(request, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SearchPrescriptionsAsync(
        IPrescriptionService prescriptionService,
        int? patientId,
        string? q,
        int? page,
        int? pageSize,
        CancellationToken cancellationToken)
    {
        // A missing patientId stays null and is forwarded so the service can search across
        // patients; paging uses the same 1 and 50 defaults as the catalog.
        var result = await prescriptionService.SearchPrescriptionsAsync(
            patientId,
            q,
            page ?? 1,
            pageSize ?? 50,
            cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetPrescriptionAsync(
        int id,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var result = await prescriptionService.GetPrescriptionAsync(id, cancellationToken);
        // A null result means no prescription with that id, answered with a bare 404 rather than a
        // problem body.
        return result is null ? Results.NotFound() : Results.Ok(result);
    }

    private static async Task<IResult> CreatePrescriptionAsync(
        CreatePrescriptionRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The action context carries who made the change and from which workstation into the
        // service call.
        var result = await prescriptionService.CreatePrescriptionAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdatePrescriptionAsync(
        int id,
        UpdatePrescriptionRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // As with dose rules, the route id and the body go to the service separately, and the
        // service decides what a mismatch or unknown id means.
        var result = await prescriptionService.UpdatePrescriptionAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetTemplatesAsync(
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        // The template list is returned as is, with no paging or filter parameters.
        var result = await prescriptionService.GetTemplatesAsync(cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetTemplateAsync(
        int id,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var result = await prescriptionService.GetTemplateAsync(id, cancellationToken);
        // Same null-to-404 rule as single prescription lookup.
        return result is null ? Results.NotFound() : Results.Ok(result);
    }

    private static async Task<IResult> CreateTemplateAsync(
        SavePrescriptionTemplateRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Create and update share one request type; only the presence of a route id tells them
        // apart.
        var result = await prescriptionService.CreateTemplateAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateTemplateAsync(
        int id,
        SavePrescriptionTemplateRequest request,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await prescriptionService.UpdateTemplateAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeactivateTemplateAsync(
        int id,
        HttpContext context,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await prescriptionService.DeactivateTemplateAsync(id, actionContext, cancellationToken);
        // Mirrors medication deactivation: 204 with no body on success, a problem response for any
        // other status.
        return result.Status == PrescriptionOperationStatus.Success
            ? Results.NoContent()
            : PrescriptionProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ApplyTemplateAsync(
        int id,
        ApplyPrescriptionTemplateRequest request,
        IPrescriptionService prescriptionService,
        CancellationToken cancellationToken)
    {
        var result = await prescriptionService.ApplyTemplateAsync(id, request, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Shared mapping for service results that return a value. The null-forgiving operator assumes
    /// the service sets Value whenever Status is Success; every other status goes to
    /// PrescriptionProblemResults, which chooses the problem response.
    /// </summary>
    private static IResult ToResult<TValue>(PrescriptionOperationResult<TValue> result)
    {
        return result.Status == PrescriptionOperationStatus.Success
            ? Results.Ok(result.Value!)
            : PrescriptionProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Copies UserId, Role and WorkstationId from the request session into the context passed to
    /// service writes. A null session yields null, which every calling handler turns into a
    /// session-expired problem before touching the service.
    /// </summary>
    private static PrescriptionActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new PrescriptionActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
