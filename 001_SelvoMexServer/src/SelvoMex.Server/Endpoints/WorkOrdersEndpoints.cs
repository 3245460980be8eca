/*
 * Exposes work orders and laboratories over HTTP by mapping each route to a handler that forwards
 * to IWorkOrderService. All routes use the module code held in WorkOrdersModule. Reads are mapped
 * with that code alone and their handlers never read the session. Writes require
 * AccessLevel.ReadWrite and first build a WorkOrderActionContext from the session, answering
 * SessionExpired when there is none. Single-item results pass through ToResult, which turns
 * Success into 200 with the value and sends every other status to WorkOrderProblemResults. Delete
 * instead answers 204 on success, and the list endpoints return the service result directly with
 * no status check.
 */
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.WorkOrders;
using SelvoMex.Services.Security;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// HTTP contract for Work Orders and Laboratories.
/// </summary>
public static class WorkOrdersEndpoints
{
    private const string BaseRoute = "/api/work-orders";
    private const string LaboratoriesRoute = "/api/laboratories";
    /// <summary>
    /// Shared by every route below, so changing it moves all work-order and laboratory routes to
    /// another module permission at once.
    /// </summary>
    private const string WorkOrdersModule = "M09";

    public static void MapWorkOrderEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet(BaseRoute, GetListAsync).RequirePermission(WorkOrdersModule);

        // The doubled braces are escapes in the interpolated string:
        // $"{BaseRoute}/{{workOrderId:int}}" becomes /api/work-orders/{workOrderId:int}, and the
        // int constraint keeps non-numeric ids from matching.
        app.MapGet($"{BaseRoute}/{{workOrderId:int}}", GetWorkOrderAsync).RequirePermission(WorkOrdersModule);

        // Create takes the full SaveWorkOrderRequest from the body; update reuses the same request
        // type with the id taken from the route.
        app.MapPost(BaseRoute, CreateAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapPut($"{BaseRoute}/{{workOrderId:int}}", UpdateAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapPost($"{BaseRoute}/{{workOrderId:int}}/status", ChangeStatusAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapPost($"{BaseRoute}/{{workOrderId:int}}/settlement", SettleAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapDelete($"{BaseRoute}/{{workOrderId:int}}", DeleteAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        // Laboratories live under their own base route but are guarded by the same work-order
        // module, with the same split between read and ReadWrite.
        app.MapGet(LaboratoriesRoute, GetLaboratoriesAsync).RequirePermission(WorkOrdersModule);

        app.MapPost(LaboratoriesRoute, CreateLaboratoryAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapPut($"{LaboratoriesRoute}/{{laboratoryId:int}}", UpdateLaboratoryAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);

        app.MapPost($"{LaboratoriesRoute}/{{laboratoryId:int}}/active", SetLaboratoryActiveAsync)
            .RequirePermission(
                WorkOrdersModule,
                AccessLevel.ReadWrite);
    }

    /// <summary>
    /// query, status and overdueOnly come from the query string; a missing overdueOnly is passed as
    /// false rather than null, while query and status stay nullable.
    /// </summary>
    private static async Task<IResult> GetListAsync(
        string? query,
        WorkOrderStatus? status,
        bool? overdueOnly,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var result = await workOrders.GetListAsync(query, status, overdueOnly ?? false, cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// A single-order read still goes through ToResult, so any non-Success status becomes a problem
    /// response rather than 200.
    /// </summary>
    private static async Task<IResult> GetWorkOrderAsync(
        int workOrderId,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var result = await workOrders.GetWorkOrderAsync(workOrderId, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> CreateAsync(
        SaveWorkOrderRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        // Checked before the service call so that no write reaches IWorkOrderService without an
        // acting user; every write handler repeats this guard.
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.CreateAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateAsync(
        int workOrderId,
        SaveWorkOrderRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.UpdateAsync(workOrderId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ChangeStatusAsync(
        int workOrderId,
        ChangeWorkOrderStatusRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.ChangeStatusAsync(workOrderId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SettleAsync(
        int workOrderId,
        SettleWorkOrderRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.SettleAsync(workOrderId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Unlike the other writes, success carries no value: the status alone decides between 204 No
    /// Content and the problem mapping, and the result's value is never read.
    /// </summary>
    private static async Task<IResult> DeleteAsync(
        int workOrderId,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.DeleteAsync(workOrderId, actionContext, cancellationToken);
        return result.Status == WorkOrderOperationStatus.Success
            ? Results.NoContent()
            : WorkOrderProblemResults.ToProblem(result);
    }

    /// <summary>
    /// includeInactive defaults to false when it is absent from the query string.
    /// </summary>
    private static async Task<IResult> GetLaboratoriesAsync(
        bool? includeInactive,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var result = await workOrders.GetLaboratoriesAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> CreateLaboratoryAsync(
        SaveLaboratoryRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.CreateLaboratoryAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateLaboratoryAsync(
        int laboratoryId,
        SaveLaboratoryRequest request,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.UpdateLaboratoryAsync(laboratoryId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// isActive is a non-nullable parameter outside the route, so minimal APIs read it from the
    /// query string, e.g. POST /api/laboratories/5/active?isActive=false. The request is rejected
    /// with 400 when it is missing or not a boolean.
    /// </summary>
    private static async Task<IResult> SetLaboratoryActiveAsync(
        int laboratoryId,
        bool isActive,
        HttpContext context,
        IWorkOrderService workOrders,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await workOrders.SetLaboratoryActiveAsync(laboratoryId, isActive, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Success returns 200 with result.Value; every other status is passed to
    /// WorkOrderProblemResults.ToProblem with the same type argument.
    /// </summary>
    private static IResult ToResult<TValue>(WorkOrderOperationResult<TValue> result) =>
        result.Status == WorkOrderOperationStatus.Success
            ? Results.Ok(result.Value)
            : WorkOrderProblemResults.ToProblem<TValue>(result);

    /// <summary>
    /// Builds the context from the user, role and workstation of the current session; unlike the
    /// waiting-queue context, it carries no workstation role. Returns null when GetSession finds no
    /// session.
    /// </summary>
    private static WorkOrderActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new WorkOrderActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
