/*
 * Exposes HTTP routes for reading and changing a patient's treatment plans, along with each plan's
 * items and sessions, and forwards every route to ITreatmentPlanService. Every route requires
 * permission code "M01". Only the listing GET asks for AccessLevel.Read, and every other route
 * asks for AccessLevel.Create. All handlers except the listing one first build a
 * PatientActionContext from the request's session and stop with a session-expired problem when
 * there is none. Service results with a non-Success status become problem responses through
 * PatientProblemResults. Successful changes return the plan DTO with 200, and deletes return 204
 * with no body.
 */
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Patients;

namespace SelvoMex.Server.Endpoints;

public static class TreatmentPlansEndpoints
{
    /// <summary>
    /// Shared by the PUT and DELETE plan mappings so both address a plan through the same integer
    /// id segment; the {id:int} constraint keeps non-integer ids from ever matching these routes.
    /// </summary>
    private const string TreatmentPlansRoute = "/api/treatment-plans/{id:int}";

    /// <summary>
    /// Called once on the app's route builder to register all treatment-plan routes; the two routes
    /// under /api/patients take a patient id as {id}, while every /api/treatment-plans route takes
    /// a plan id.
    /// </summary>
    public static void MapTreatmentPlansEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/patients/{id:int}/treatment-plans", GetTreatmentPlansAsync)
            .RequirePermission("M01", AccessLevel.Read);
        app.MapPost("/api/patients/{id:int}/treatment-plans", CreateTreatmentPlanAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPut(TreatmentPlansRoute, UpdateTreatmentPlanAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapDelete(TreatmentPlansRoute, DeleteTreatmentPlanAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPost("/api/treatment-plans/{id:int}/accept", AcceptTreatmentPlanAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPost("/api/treatment-plans/{id:int}/abandon", AbandonTreatmentPlanAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPost("/api/treatment-plans/{id:int}/items", AddTreatmentPlanItemAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPut("/api/treatment-plans/{id:int}/items/{itemId:int}", UpdateTreatmentPlanItemAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapDelete("/api/treatment-plans/{id:int}/items/{itemId:int}", DeleteTreatmentPlanItemAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPost("/api/treatment-plans/{id:int}/sessions", AddTreatmentSessionAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapPut("/api/treatment-plans/{id:int}/sessions/{sessionId:int}", UpdateTreatmentSessionAsync)
            .RequirePermission("M01", AccessLevel.Create);
        app.MapDelete("/api/treatment-plans/{id:int}/sessions/{sessionId:int}", DeleteTreatmentSessionAsync)
            .RequirePermission("M01", AccessLevel.Create);
    }

    /// <summary>
    /// Unlike the other handlers, this one builds no action context and does no session check; it
    /// passes the patient id from the route straight to the service and wraps whatever comes back
    /// in 200 OK.
    /// </summary>
    private static async Task<IResult> GetTreatmentPlansAsync(
        int id,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var plans = await treatmentPlanService.GetTreatmentPlansAsync(id, cancellationToken);
        return Results.Ok(plans);
    }

    /// <summary>
    /// Here id is the patient id from the patients route, so the new plan is created under that
    /// patient rather than addressed by a plan id.
    /// </summary>
    private static async Task<IResult> CreateTreatmentPlanAsync(
        int id,
        CreateTreatmentPlanRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        // GetActionContext returns null when the request carries no session, so this handler
        // returns SessionExpired before the service is ever called without a user, role and
        // workstation.
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.CreateTreatmentPlanAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateTreatmentPlanAsync(
        int id,
        UpdateTreatmentPlanRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.UpdateTreatmentPlanAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeleteTreatmentPlanAsync(
        int id,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.DeleteTreatmentPlanAsync(id, actionContext, cancellationToken);
        // A successful delete answers 204 with no body, because this service call yields no plan
        // to return; any other status is converted by PatientProblemResults.
        return result.Status == PatientOperationStatus.Success
            ? Results.NoContent()
            : PatientProblemResults.ToProblem(result);
    }

    /// <summary>
    /// The body parameter is nullable so that a client can POST to the accept route with no body at
    /// all.
    /// </summary>
    private static async Task<IResult> AcceptTreatmentPlanAsync(
        int id,
        AcceptTreatmentPlanRequest? request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // A missing body is replaced with an AcceptTreatmentPlanRequest built from a single null
        // argument, so the service always receives a request object and never a null one.
        var result = await treatmentPlanService.AcceptTreatmentPlanAsync(id, request ?? new AcceptTreatmentPlanRequest(null), actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> AbandonTreatmentPlanAsync(
        int id,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.AbandonTreatmentPlanAsync(id, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> AddTreatmentPlanItemAsync(
        int id,
        CreateTreatmentPlanItemRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.AddTreatmentPlanItemAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// An update reuses CreateTreatmentPlanItemRequest as its body; the plan id and the item id
    /// both come from the route, and neither is read from the body.
    /// </summary>
    private static async Task<IResult> UpdateTreatmentPlanItemAsync(
        int id,
        int itemId,
        CreateTreatmentPlanItemRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.UpdateTreatmentPlanItemAsync(id, itemId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeleteTreatmentPlanItemAsync(
        int id,
        int itemId,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.DeleteTreatmentPlanItemAsync(id, itemId, actionContext, cancellationToken);
        // Handled like a plan delete: Success gives 204 with no body, and every other status
        // becomes a problem response.
        return result.Status == PatientOperationStatus.Success
            ? Results.NoContent()
            : PatientProblemResults.ToProblem(result);
    }

    private static async Task<IResult> AddTreatmentSessionAsync(
        int id,
        CreateTreatmentSessionRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.AddTreatmentSessionAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Session updates also reuse the create request type, CreateTreatmentSessionRequest, with the
    /// plan id and session id taken from the route.
    /// </summary>
    private static async Task<IResult> UpdateTreatmentSessionAsync(
        int id,
        int sessionId,
        CreateTreatmentSessionRequest request,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.UpdateTreatmentSessionAsync(id, sessionId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeleteTreatmentSessionAsync(
        int id,
        int sessionId,
        HttpContext context,
        ITreatmentPlanService treatmentPlanService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await treatmentPlanService.DeleteTreatmentSessionAsync(id, sessionId, actionContext, cancellationToken);
        return result.Status == PatientOperationStatus.Success
            ? Results.NoContent()
            : PatientProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Serves every handler whose service call returns a TreatmentPlanDto. For example, after a
    /// session is added, a Success result sends back 200 with result.Value as the plan DTO, while
    /// any other status is routed to PatientProblemResults.
    /// </summary>
    private static IResult ToResult(PatientOperationResult<TreatmentPlanDto> result)
    {
        if (result.Status != PatientOperationStatus.Success)
        {
            return PatientProblemResults.ToProblem(result);
        }

        return Results.Ok(result.Value);
    }

    /// <summary>
    /// Copies the session's user id, role and workstation id into a new PatientActionContext and
    /// returns null when context.GetSession() finds no session; every handler except the listing
    /// handler treats that null as an expired session.
    /// </summary>
    private static PatientActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null ? null : new PatientActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
