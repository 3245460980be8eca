/*
 * Maps the reminder and notification HTTP routes onto IReminderService calls. Every handler first
 * builds a ReminderActionContext (user, role, workstation) from the request's session. If there is
 * no session it returns the session-expired problem and never calls the service. List reads return
 * Ok with the service's data. Writes check for ReminderOperationStatus.Succeeded and return either
 * Ok with the saved reminder or NoContent; any other status goes to
 * ReminderProblemResults.ToProblem. The notification actions share MutateAsync, so the session
 * check and the status mapping for them live in one place.
 */
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Reminders;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Endpointi modula M12 — termini (podsjetnici) pod /api/reminders i
/// obavještenja pod /api/notifications.
/// </summary>
public static class RemindersEndpoints
{
    /// <summary>
    /// Only the list and create routes use this constant; the reminder routes with an id spell
    /// "/api/reminders" out literally, so changing this value does not move them.
    /// </summary>
    private const string RemindersRoute = "/api/reminders";
    private const string NotificationsRoute = "/api/notifications";

    // Perimetar modula: Pregled za čitanja, Unos za izmjene.
    private const string RemindersModule = "M12";

    /// <summary>
    /// Registers eleven routes, all guarded by module M12: the two list GETs need Inquiry and the
    /// nine writes need Entry.
    /// </summary>
    public static void MapRemindersEndpoints(this IEndpointRouteBuilder app)
    {
        // Throws before any route is mapped, so a null builder never leaves a partial
        // registration.
        ArgumentNullException.ThrowIfNull(app);

        // Termini.
        app.MapGet(RemindersRoute, GetRemindersAsync)
            .RequirePermission(RemindersModule, AccessLevel.Inquiry);

        app.MapPost(RemindersRoute, CreateReminderAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        // The {id:int} constraint means a non-integer id never reaches the handler, because
        // routing does not match it.
        app.MapPut("/api/reminders/{id:int}", UpdateReminderAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        app.MapPost("/api/reminders/{id:int}/done", SetDoneAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        app.MapDelete("/api/reminders/{id:int}", DeleteReminderAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        // Obavještenja i akcije nad njima.
        app.MapGet(NotificationsRoute, GetNotificationsAsync)
            .RequirePermission(RemindersModule, AccessLevel.Inquiry);

        // Doubled braces inside the interpolated string produce a literal route parameter, giving
        // "/api/notifications/{id:int}/read".
        app.MapPost($"{NotificationsRoute}/{{id:int}}/read", MarkReadAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        app.MapPost($"{NotificationsRoute}/{{id:int}}/snooze", SnoozeAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        app.MapPost($"{NotificationsRoute}/{{id:int}}/dismiss", DismissAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        // read-all and clear take no id, and the int constraint on the id routes keeps "read-all"
        // from being read as an id.
        app.MapPost($"{NotificationsRoute}/read-all", MarkAllReadAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);

        app.MapPost($"{NotificationsRoute}/clear", ClearAsync)
            .RequirePermission(RemindersModule, AccessLevel.Entry);
    }

    /// <summary>
    /// Lista termina po kategoriji, pretrazi i datumu (`dueDate`);
    /// `includeDone` uključuje i završene termine.
    /// </summary>
    private static async Task<IResult> GetRemindersAsync(
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken,
        ReminderCategory? category = null,
        string? search = null,
        DateOnly? dueDate = null,
        bool includeDone = false)
    {
        // The session is checked before the service is touched, so a request without a session
        // costs no database or service work.
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // All four query values are optional. When the caller omits includeDone it is false, so
        // finished reminders are left out unless the caller asks for them.
        var filter = new ReminderFilter(category, search, dueDate, includeDone);
        return TypedResults.Ok(await reminders.GetRemindersAsync(filter, session, cancellationToken));
    }

    /// <summary>Kreira novi termin i vraća njegov red.</summary>
    private static async Task<IResult> CreateReminderAsync(
        SaveReminderRequest request,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await reminders.CreateReminderAsync(request, session, cancellationToken);
        // Only Succeeded returns 200 with result.Value. Every other status, such as a failed save,
        // becomes a problem response through ReminderProblemResults.
        return result.Status == ReminderOperationStatus.Succeeded
            ? TypedResults.Ok(result.Value)
            : ReminderProblemResults.ToProblem(result);
    }

    /// <summary>Uređuje postojeći termin i vraća njegov red.</summary>
    private static async Task<IResult> UpdateReminderAsync(
        int id,
        SaveReminderRequest request,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await reminders.UpdateReminderAsync(id, request, session, cancellationToken);
        return result.Status == ReminderOperationStatus.Succeeded
            ? TypedResults.Ok(result.Value)
            : ReminderProblemResults.ToProblem(result);
    }

    /// <summary>Kvačica „završeno" — vraća ažurirani red termina.</summary>
    private static async Task<IResult> SetDoneAsync(
        int id,
        SetReminderDoneRequest request,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // A missing body throws here, even before the session check. Create and update instead
        // pass their request straight to the service.
        ArgumentNullException.ThrowIfNull(request);

        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // IsDone is the only field of the body that is used; the id comes from the route.
        var result = await reminders.SetDoneAsync(id, request.IsDone, session, cancellationToken);
        return result.Status == ReminderOperationStatus.Succeeded
            ? TypedResults.Ok(result.Value)
            : ReminderProblemResults.ToProblem(result);
    }

    /// <summary>Uklanja termin iz evidencije.</summary>
    private static async Task<IResult> DeleteReminderAsync(
        int id,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await reminders.DeleteReminderAsync(id, session, cancellationToken);
        // A successful delete returns 204 with no body rather than the removed row.
        return result.Status == ReminderOperationStatus.Succeeded
            ? TypedResults.NoContent()
            : ReminderProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Lista obavještenja. `unread=true` sužava na nepročitana obavještenja.
    /// </summary>
    private static async Task<IResult> GetNotificationsAsync(
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken,
        bool unread = false)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The unread flag goes to the service unchanged; when it is false, the call asks for
        // notifications without the unread restriction.
        return TypedResults.Ok(await reminders.GetNotificationsAsync(unread, session, cancellationToken));
    }

    /// <summary>Obilježava obavještenje pročitanim.</summary>
    private static Task<IResult> MarkReadAsync(
        int id,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // The lambda captures id and cancellationToken and receives the context that MutateAsync
        // builds, so the session is read in one place only.
        return MutateAsync(context, ctx => reminders.MarkReadAsync(id, ctx, cancellationToken));
    }

    /// <summary>Odlaže obavještenje.</summary>
    private static Task<IResult> SnoozeAsync(
        int id,
        SnoozeNotificationRequest request,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // The snooze request body is passed through untouched; any checks on it happen in the
        // service.
        return MutateAsync(context, ctx => reminders.SnoozeAsync(id, request, ctx, cancellationToken));
    }

    /// <summary>Odbacuje obavještenje sa liste.</summary>
    private static Task<IResult> DismissAsync(
        int id,
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        return MutateAsync(context, ctx => reminders.DismissAsync(id, ctx, cancellationToken));
    }

    /// <summary>Obilježava sva nepročitana obavještenja pročitanim.</summary>
    private static Task<IResult> MarkAllReadAsync(
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // Takes no id; the service decides which notifications count as unread for this context.
        return MutateAsync(context, ctx => reminders.MarkAllReadAsync(ctx, cancellationToken));
    }

    /// <summary>Sklanja obavještenja sa liste.</summary>
    private static Task<IResult> ClearAsync(
        IReminderService reminders,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        return MutateAsync(context, ctx => reminders.ClearAsync(ctx, cancellationToken));
    }

    /// <summary>
    /// Zajednička ljuska za akcije nad obavještenjima bez tijela odgovora: ista
    /// provjera sesije kao i GET, domenski ishod na 204 ili Problem.
    /// </summary>
    private static async Task<IResult> MutateAsync(
        HttpContext context,
        Func<ReminderActionContext, Task<ReminderOperationResult>> mutate)
    {
        // Mutations reach the service only when a session exists; otherwise the delegate is never
        // invoked.
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await mutate(session);
        // Notification actions return no body: success is 204 and any other status goes to
        // ReminderProblemResults.
        return result.Status == ReminderOperationStatus.Succeeded
            ? TypedResults.NoContent()
            : ReminderProblemResults.ToProblem(result);
    }

    /// <summary>Korisnik, uloga i radna stanica iz sesije, za servis.</summary>
    private static ReminderActionContext? GetActionContext(HttpContext context)
    {
        // A null session becomes a null context, which every handler in this class turns into the
        // session-expired response.
        var session = context.GetSession();
        return session is null
            ? null
            : new ReminderActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
