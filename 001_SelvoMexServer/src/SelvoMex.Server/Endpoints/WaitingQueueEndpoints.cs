/*
 * Maps the waiting-queue HTTP routes onto IWaitingQueueService, each guarded by the M03
 * permission. Every write handler first turns the request's session into a
 * WaitingQueueActionContext and stops with the SessionExpired problem when there is none. It then
 * passes the route id, the JSON body and that context to the service. Service outcomes go through
 * ToResult, so only a Success status becomes 200 with the value and every other status is handed
 * to WaitingQueueProblemResults. The read handler never looks at the session and returns the day
 * snapshot as it comes back.
 */
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.WaitingQueue;

namespace SelvoMex.Server.Endpoints;

public static class WaitingQueueEndpoints
{
    private const string WaitingQueueRoute = "/api/waiting-queue";
    /// <summary>
    /// The {id:int} constraint stops a non-integer segment from matching the route at all. The
    /// per-entry actions append a verb, e.g. $"{EntryRoute}/call" gives
    /// /api/waiting-queue/{id:int}/call.
    /// </summary>
    private const string EntryRoute = "/api/waiting-queue/{id:int}";

    public static void MapWaitingQueueEndpoints(this IEndpointRouteBuilder app)
    {
        // Reading is mapped with the module code alone, while every mutating route below also asks
        // for AccessLevel.ReadWrite on the same module.
        app.MapGet(WaitingQueueRoute, GetWaitingQueueAsync)
            .RequirePermission("M03");
        app.MapPost(WaitingQueueRoute, AddEntryAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);

        app.MapPost($"{EntryRoute}/call", CallPatientAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);
        app.MapPost($"{EntryRoute}/status", ChangeStatusAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);
        app.MapPost($"{EntryRoute}/emergency", ChangeEmergencyAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);
        // Reorder and settle act on the whole queue, so they hang off the base route and take no
        // id.
        app.MapPost($"{WaitingQueueRoute}/reorder", ReorderAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);
        app.MapPost($"{WaitingQueueRoute}/settle", SettleAsync)
            .RequirePermission("M03", AccessLevel.ReadWrite);
    }

    /// <summary>
    /// date is not part of the route, so minimal APIs bind it from the query string; when it is
    /// absent it is passed to GetDayAsync as null.
    /// </summary>
    private static async Task<IResult> GetWaitingQueueAsync(
        IWaitingQueueService waitingQueueService,
        DateOnly? date,
        CancellationToken cancellationToken)
    {
        var snapshot = await waitingQueueService.GetDayAsync(date, cancellationToken);
        return Results.Ok(snapshot);
    }

    private static async Task<IResult> AddEntryAsync(
        AddWaitingQueueEntryRequest request,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        // Resolving the context before the service call means a request without a session never
        // reaches the service; the same guard opens every write handler.
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.AddAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> CallPatientAsync(
        int id,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.CallAsync(id, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ChangeStatusAsync(
        int id,
        ChangeWaitingStatusRequest request,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.ChangeStatusAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ChangeEmergencyAsync(
        int id,
        ChangeWaitingEmergencyRequest request,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.ChangeEmergencyAsync(id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ReorderAsync(
        ReorderWaitingQueueRequest request,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.ReorderAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SettleAsync(
        SettleWaitingQueueRequest request,
        HttpContext context,
        IWaitingQueueService waitingQueueService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await waitingQueueService.SettleAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Only Success yields 200 with result.Value; any other status, whatever its value, is turned
    /// into a problem response by WaitingQueueProblemResults.
    /// </summary>
    private static IResult ToResult<TValue>(WaitingQueueOperationResult<TValue> result) =>
        result.Status == WaitingQueueOperationStatus.Success
            ? Results.Ok(result.Value)
            : WaitingQueueProblemResults.ToProblem(result);

    /// <summary>
    /// Copies user, role, workstation and workstation role from the session into the context the
    /// service receives; returns null when GetSession finds no session.
    /// </summary>
    private static WaitingQueueActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new WaitingQueueActionContext(session.UserId, session.Role, session.WorkstationId, session.WorkstationRole);
    }
}
