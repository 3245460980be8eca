/*
 * Exposes the stock catalogue, stock takes and a period report as HTTP routes that hand off to
 * IStockService. Every route is gated on the same module code, with Read for GET routes and Write
 * for POST/PUT routes. Read handlers pass their inputs straight through. Each mutating handler
 * first builds an actor context from the session and returns a session-expired problem when there
 * is none. Service results go through ToResult, except the item list, which is returned with
 * Results.Ok directly and gets a default filter value and includeInactive=false when those query
 * values are absent.
 */
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Stock;

namespace SelvoMex.Server.Endpoints;

public static class StockEndpoints
{
    /// <summary>
    /// Only the bare collection paths are constants; routes carrying an id repeat the same prefix
    /// as string literals, so changing a prefix means editing those literals too.
    /// </summary>
    private const string ItemsRoute = "/api/stock/items";
    private const string TakesRoute = "/api/stock/takes";
    private const string ReportRoute = "/api/stock/report";
    /// <summary>
    /// Every route mapped below checks permission against this single module code, so splitting
    /// rights per operation would need separate codes.
    /// </summary>
    private const string StockModule = "M10"; // module Stock

    public static void MapStockEndpoints(this IEndpointRouteBuilder app)
    {
        // Fails at startup with ArgumentNullException rather than later with a
        // NullReferenceException on the first MapGet.
        ArgumentNullException.ThrowIfNull(app);

        // --- catalogue ---
        app.MapGet(ItemsRoute, GetListAsync).RequirePermission(StockModule, AccessLevel.Read);
        // The :int constraint keeps non-numeric ids from matching this route at all, so the
        // handler never sees an unparsable id.
        app.MapGet("/api/stock/items/{stockItemId:int}", GetItemAsync).RequirePermission(StockModule, AccessLevel.Read);
        app.MapPost(ItemsRoute, CreateItemAsync).RequirePermission(StockModule, AccessLevel.Write);
        app.MapPut("/api/stock/items/{stockItemId:int}", UpdateItemAsync).RequirePermission(StockModule, AccessLevel.Write);
        // isActive is neither in the route template nor a complex type, so minimal-API binding
        // looks for it in the query string, e.g. POST /api/stock/items/5/active?isActive=false.
        app.MapPost("/api/stock/items/{stockItemId:int}/active", SetItemActiveAsync).RequirePermission(StockModule, AccessLevel.Write);
        app.MapPost("/api/stock/items/{stockItemId:int}/movements", CreateMovementAsync).RequirePermission(StockModule, AccessLevel.Write);

        // --- inventaires ---
        app.MapGet("/api/stock/takes/current", GetCurrentStockTakeAsync).RequirePermission(StockModule, AccessLevel.Read);
        // The literal segments "current" and "last" cannot collide with the {stockTakeId:int}
        // route below, because that one only matches integers.
        app.MapGet("/api/stock/takes/last", GetLastValidatedStockTakeAsync).RequirePermission(StockModule, AccessLevel.Read);
        app.MapGet("/api/stock/takes/{stockTakeId:int}", GetStockTakeAsync).RequirePermission(StockModule, AccessLevel.Read);
        app.MapPost(TakesRoute, StartStockTakeAsync).RequirePermission(StockModule, AccessLevel.Write);
        app.MapPut("/api/stock/takes/{stockTakeId:int}/counts", SaveCountsAsync).RequirePermission(StockModule, AccessLevel.Write);
        app.MapPost("/api/stock/takes/{stockTakeId:int}/validation", ValidateStockTakeAsync).RequirePermission(StockModule, AccessLevel.Write);
        app.MapPost("/api/stock/takes/{stockTakeId:int}/cancellation", CancelStockTakeAsync).RequirePermission(StockModule, AccessLevel.Write);

        // --- rapport de période ---
        app.MapGet(ReportRoute, GetPeriodReportAsync).RequirePermission(StockModule, AccessLevel.Read);
    }

    // -------- catalogue : handlers --------

    private static async Task<IResult> GetListAsync(string? query, StockItemCategory? category, StockAlertFilter? filter, bool? includeInactive, IStockService stock, CancellationToken cancellationToken)
        => Results.Ok(await stock.GetListAsync(query, category, filter.GetValueOrDefault(), includeInactive ?? false, cancellationToken));

    /// <summary>
    /// Unlike the list handler, this goes through ToResult, so a non-success status from the
    /// service such as a missing item becomes a problem response instead of a 200.
    /// </summary>
    private static async Task<IResult> GetItemAsync(int stockItemId, IStockService stock, CancellationToken cancellationToken)
        => ToResult(await stock.GetItemAsync(stockItemId, cancellationToken));

    /// <summary>
    /// The request body is passed unvalidated; any rejection comes back from the service as a
    /// non-success status mapped by ToResult.
    /// </summary>
    private static async Task<IResult> CreateItemAsync(SaveStockItemRequest request, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        // A null actor means no session is attached to the request, and the service is then never
        // called.
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.CreateItemAsync(request, actor, cancellationToken));
    }

    private static async Task<IResult> UpdateItemAsync(int stockItemId, SaveStockItemRequest request, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.UpdateItemAsync(stockItemId, request, actor, cancellationToken));
    }

    /// <summary>
    /// This shares the actor check with the other writes, so toggling activity is attributed to the
    /// same user, role and workstation as an edit.
    /// </summary>
    private static async Task<IResult> SetItemActiveAsync(int stockItemId, bool isActive, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.SetItemActiveAsync(stockItemId, isActive, actor, cancellationToken));
    }

    /// <summary>
    /// The item id comes from the route, not the body, so a movement is tied to the item addressed
    /// by the URL.
    /// </summary>
    private static async Task<IResult> CreateMovementAsync(int stockItemId, CreateStockMovementRequest request, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.CreateMovementAsync(stockItemId, request, actor, cancellationToken));
    }

    // -------- inventaires : handlers --------

    private static async Task<IResult> GetCurrentStockTakeAsync(IStockService stock, CancellationToken cancellationToken)
        => ToResult(await stock.GetCurrentStockTakeAsync(cancellationToken));

    private static async Task<IResult> GetLastValidatedStockTakeAsync(IStockService stock, CancellationToken cancellationToken)
        => ToResult(await stock.GetLastValidatedStockTakeAsync(cancellationToken));

    private static async Task<IResult> GetStockTakeAsync(int stockTakeId, IStockService stock, CancellationToken cancellationToken)
        => ToResult(await stock.GetStockTakeAsync(stockTakeId, cancellationToken));

    /// <summary>
    /// Starting a take takes no id, so the service decides which take is created.
    /// </summary>
    private static async Task<IResult> StartStockTakeAsync(StartStockTakeRequest request, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.StartStockTakeAsync(request, actor, cancellationToken));
    }

    /// <summary>
    /// Counts are saved against the take in the URL; the service result tells whether that take
    /// accepted them.
    /// </summary>
    private static async Task<IResult> SaveCountsAsync(int stockTakeId, SaveStockTakeCountsRequest request, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.SaveCountsAsync(stockTakeId, request, actor, cancellationToken));
    }

    /// <summary>
    /// Validation and cancellation carry no body; the take id and the actor are all the service
    /// receives.
    /// </summary>
    private static async Task<IResult> ValidateStockTakeAsync(int stockTakeId, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.ValidateStockTakeAsync(stockTakeId, actor, cancellationToken));
    }

    private static async Task<IResult> CancelStockTakeAsync(int stockTakeId, HttpContext context, IStockService stock, CancellationToken cancellationToken)
    {
        var actor = GetActionContext(context);
        if (actor is null) return ProblemResults.SessionExpired();
        return ToResult(await stock.CancelStockTakeAsync(stockTakeId, actor, cancellationToken));
    }

    // -------- rapport de période : handler --------

    private static async Task<IResult> GetPeriodReportAsync(DateOnly fromDate, DateOnly toDate, IStockService stock, CancellationToken cancellationToken)
        => ToResult(await stock.GetPeriodReportAsync(fromDate, toDate, cancellationToken));

    // -------- mapping helpers --------

    private static IResult ToResult<TValue>(StockOperationResult<TValue> result)
    {
        // Any status other than Success, including statuses added to the enum later, goes to the
        // problem mapping.
        if (result.Status != StockOperationStatus.Success)
        {
            return StockProblemResults.ToProblem(result);
        }
        // Only the payload is serialized on success; the status wrapper is not sent to the client.
        return Results.Ok(result.Value);
    }

    /// <summary>
    /// Returns null instead of throwing, so each write handler can answer with a session-expired
    /// problem itself.
    /// </summary>
    private static StockActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        // Copies the user id, role and workstation from the session so the service gets the actor
        // without depending on HttpContext.
        return session is null ? null : new StockActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
