/*
 * Exposes administration routes for user accounts and practitioner records and forwards each one
 * to IUserService. Every route, including both list GETs, requires permission code "M16" at
 * AccessLevel.Create. Each handler first turns the request's session into a UserActionContext and
 * returns a session-expired problem when there is none. It then passes that context to the service
 * together with any route id and body. The two list calls return 200 with the service's output
 * directly, and the other calls go through the generic ToResult.
 */
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Security;

namespace SelvoMex.Server.Endpoints;

public static class UsersEndpoints
{
    private const string UsersRoute = "/api/users";
    /// <summary>
    /// Practitioner routes nest under /api/users; because the user routes constrain {userId:int},
    /// the literal segment "practitioners" can never bind as a user id.
    /// </summary>
    private const string PractitionersRoute = "/api/users/practitioners";

    /// <summary>
    /// All seven mappings share the same permission code and level, so a caller who is allowed to
    /// list users can also create and update users and practitioners and reset passwords.
    /// </summary>
    public static void MapUsersEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(UsersRoute, ListUsersAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapPost(UsersRoute, CreateUserAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapPut("/api/users/{userId:int}", UpdateUserAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapPost("/api/users/{userId:int}/reset-password", ResetPasswordAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapGet(PractitionersRoute, ListPractitionersAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapPost(PractitionersRoute, CreatePractitionerAsync)
            .RequirePermission("M16", AccessLevel.Create);
        app.MapPut("/api/users/practitioners/{practitionerId:int}", UpdatePractitionerAsync)
            .RequirePermission("M16", AccessLevel.Create);
    }

    /// <summary>
    /// The optional search value comes from the query string and defaults to null when the query
    /// omits it; it goes to the service unchanged. It must stay the last parameter because C#
    /// requires optional parameters to follow the required ones.
    /// </summary>
    private static async Task<IResult> ListUsersAsync(
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken,
        string? search = null)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var users = await userService.ListUsersAsync(actionContext, search, cancellationToken);
        return Results.Ok(users);
    }

    private static async Task<IResult> CreateUserAsync(
        CreateUserRequest request,
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await userService.CreateUserAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateUserAsync(
        int userId,
        UpdateUserRequest request,
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await userService.UpdateUserAsync(userId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// No body is read; the reset is driven only by the route's userId and the caller's action
    /// context, and the response carries whatever value the service result holds.
    /// </summary>
    private static async Task<IResult> ResetPasswordAsync(
        int userId,
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await userService.ResetPasswordAsync(userId, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Takes no search filter, unlike the user listing; only the action context is passed to the
    /// service.
    /// </summary>
    private static async Task<IResult> ListPractitionersAsync(
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var practitioners = await userService.ListPractitionersAsync(actionContext, cancellationToken);
        return Results.Ok(practitioners);
    }

    private static async Task<IResult> CreatePractitionerAsync(
        SavePractitionerRequest request,
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await userService.CreatePractitionerAsync(request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdatePractitionerAsync(
        int practitionerId,
        SavePractitionerRequest request,
        HttpContext context,
        IUserService userService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await userService.UpdatePractitionerAsync(practitionerId, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Generic over the value type so that one helper serves users, practitioners and password
    /// resets: Success gives 200 with result.Value, and any other status becomes a problem response
    /// through UserProblemResults.
    /// </summary>
    private static IResult ToResult<TValue>(UserOperationResult<TValue> result)
    {
        if (result.Status != UserOperationStatus.Success)
        {
            return UserProblemResults.ToProblem(result);
        }

        return Results.Ok(result.Value);
    }

    /// <summary>
    /// Builds a UserActionContext from the session's user id, role and workstation id, and returns
    /// null when there is no session, which every handler here answers with SessionExpired.
    /// </summary>
    private static UserActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null ? null : new UserActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
