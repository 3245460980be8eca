/*
 * Exposes the revenue module over HTTP. Each route under /api/revenues is bound to one
 * IRevenueService call and guarded by RequirePermission with the module code and a read or write
 * level. Every write handler first turns the caller's session into a RevenueActionContext. When no
 * session is found, it answers with a session-expired problem and never calls the service. Results
 * that carry a status become HTTP responses through ToResult.
 */
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Revenues;

namespace SelvoMex.Server.Endpoints;

public static class RevenuesEndpoints
{
    private const string BaseRoute = "/api/revenues";
    /// <summary>
    /// Module code passed to all nine RequirePermission calls below; the routes differ only in the
    /// access level they demand.
    /// </summary>
    private const string RevenuesModule = "M07";

    public static void MapRevenueEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The datetime constraint leaves the route unmatched when the segment does not parse as a
        // date, so the handler never sees such a value.
        app.MapGet($"{BaseRoute}/day/{{day:datetime}}", GetDayAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Read);
        app.MapGet($"{BaseRoute}/month/{{year:int}}/{{month:int}}", GetMonthAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Read);
        app.MapGet($"{BaseRoute}/open-days", GetOpenDaysAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Read);
        // The closure preview is a GET but demands Write rather than Read, the same level as the
        // closing and reversing routes.
        app.MapGet($"{BaseRoute}/closures/preview/{{day:datetime}}", PreviewClosureAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
        app.MapPost($"{BaseRoute}/closures", CloseCashAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
        app.MapPost($"{BaseRoute}/closures/{{closureId:int}}/reverse", ReverseClosureAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
        app.MapPost($"{BaseRoute}/entries", AddManualEntryAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
        app.MapPost($"{BaseRoute}/entries/{{entryId:int}}/reverse", ReverseManualEntryAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
        app.MapPost($"{BaseRoute}/payments/{{paymentId:int}}/repair", RepairOrphanPaymentAsync)
            .RequirePermission(RevenuesModule, AccessLevel.Write);
    }

    /// <summary>
    /// Returns 200 without any status check. DateOnly.FromDateTime drops the time, so a value at
    /// 18:30 and one at midnight of the same day ask for the same day.
    /// </summary>
    private static async Task<IResult> GetDayAsync(
        DateTime day,
        IRevenueService revenues,
        CancellationToken cancellationToken) =>
        Results.Ok(await revenues.GetDayAsync(DateOnly.FromDateTime(day), cancellationToken));

    /// <summary>
    /// Unlike the day query, this passes through ToResult, so the service's status decides between
    /// 200 and a problem response. Year and month go to the service unchecked.
    /// </summary>
    private static async Task<IResult> GetMonthAsync(
        int year,
        int month,
        IRevenueService revenues,
        CancellationToken cancellationToken) =>
        ToResult(await revenues.GetMonthAsync(year, month, cancellationToken));

    private static async Task<IResult> GetOpenDaysAsync(
        IRevenueService revenues,
        CancellationToken cancellationToken) =>
        Results.Ok(await revenues.GetOpenDaysAsync(cancellationToken));

    private static async Task<IResult> PreviewClosureAsync(
        DateTime day,
        IRevenueService revenues,
        CancellationToken cancellationToken) =>
        ToResult(await revenues.PreviewClosureAsync(DateOnly.FromDateTime(day), cancellationToken));

    /// <summary>
    /// The acting user comes from the session, never from the request body, and is checked before
    /// any service work starts.
    /// </summary>
    private static async Task<IResult> CloseCashAsync(
        CloseCashRequest request,
        HttpContext context,
        IRevenueService revenues,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await revenues.CloseCashAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> ReverseClosureAsync(
        int closureId,
        HttpContext context,
        IRevenueService revenues,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // On success this sends 204 with no body and discards the result's value, instead of using
        // ToResult. Failures still map through RevenueProblemResults.
        var result = await revenues.ReverseClosureAsync(closureId, actionContext, cancellationToken);
        return result.Status == RevenueOperationStatus.Succeeded
            ? Results.NoContent()
            : RevenueProblemResults.ToProblem(result);
    }

    private static async Task<IResult> AddManualEntryAsync(
        AddManualEntryRequest request,
        HttpContext context,
        IRevenueService revenues,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await revenues.AddManualEntryAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> ReverseManualEntryAsync(
        int entryId,
        HttpContext context,
        IRevenueService revenues,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await revenues.ReverseManualEntryAsync(entryId, actionContext, cancellationToken));
    }

    private static async Task<IResult> RepairOrphanPaymentAsync(
        int paymentId,
        HttpContext context,
        IRevenueService revenues,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await revenues.RepairOrphanPaymentAsync(paymentId, actionContext, cancellationToken));
    }

    /// <summary>
    /// Succeeded yields 200 with Value as the body. Any other status is handed to
    /// RevenueProblemResults.ToProblem, which chooses the problem response.
    /// </summary>
    private static IResult ToResult<TValue>(RevenueOperationResult<TValue> result)
    {
        return result.Status == RevenueOperationStatus.Succeeded
            ? Results.Ok(result.Value)
            : RevenueProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Copies user id, role and workstation id from the session into the context used by write
    /// operations. Returns null when GetSession finds no session, and each caller turns that null
    /// into SessionExpired.
    /// </summary>
    private static RevenueActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new RevenueActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
