/*
 * Exposes read-only audit routes: a paged search, the available filter choices and a single entry
 * by id. Each handler builds a UserActionContext from the session and returns a session-expired
 * problem when the session is missing. Otherwise it passes that context, together with the query
 * or id, to IAuditQueryService and returns the result as 200, or 404 for a missing entry.
 */
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Endpoints de la consulta de auditoría (M16).
/// </summary>
public static class AuditEndpoints
{
    private const string AuditRoute = "/api/audit";

    public static void MapAuditEndpoints(this IEndpointRouteBuilder app)
    {
        // All three routes require Create level, not Query, on this permission code.
        app
            .MapGet(AuditRoute, SearchAsync)
            .RequirePermission("M16", AccessLevel.Create);

        // "filters" is a literal segment, and the id route below carries an int constraint, so
        // this path is never read as an entry id.
        app
            .MapGet("/api/audit/filters", GetFiltersAsync)
            .RequirePermission("M16", AccessLevel.Create);

        app
            .MapGet("/api/audit/{entryId:int}", GetAsync)
            .RequirePermission("M16", AccessLevel.Create);
    }

    /// <summary>
    /// Filters bind from the query string. Absent paging values default to page 1 with 100 entries,
    /// and no bounds are checked here, so any page or pageSize reaches the service as sent.
    /// </summary>
    private static async Task<IResult> SearchAsync(
        HttpContext context,
        IAuditQueryService auditService,
        CancellationToken cancellationToken,
        DateOnly? from = null,
        DateOnly? until = null,
        int? userId = null,
        string? action = null,
        string? entityType = null,
        string? entityId = null,
        int page = 1,
        int pageSize = 100)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Arguments are positional and must keep AuditQuery's order: date range, user, action,
        // entity type, entity id, then paging.
        var query = new AuditQuery(
            from, until, userId, action, entityType, entityId, page, pageSize);

        var result = await auditService.SearchAsync(query, actionContext, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> GetAsync(
        int entryId,
        HttpContext context,
        IAuditQueryService auditService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var entry = await auditService.GetAsync(entryId, actionContext, cancellationToken);
        // A null entry from the service becomes 404.
        return entry is null ? Results.NotFound() : Results.Ok(entry);
    }

    private static async Task<IResult> GetFiltersAsync(
        HttpContext context,
        IAuditQueryService auditService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var filters = await auditService.GetFiltersAsync(actionContext, cancellationToken);
        return Results.Ok(filters);
    }

    /// <summary>
    /// Same shape as the appointment helper but yields a UserActionContext; null means the request
    /// has no session.
    /// </summary>
    private static UserActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return null;
        }

        return new UserActionContext(
            session.UserId, session.Role, session.WorkstationId);
    }
}
