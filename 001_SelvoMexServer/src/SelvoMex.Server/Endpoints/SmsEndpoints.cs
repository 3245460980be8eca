/*
 * Exposes the outgoing SMS journal, message queuing, debt-reminder batches, retries, provider
 * status and templates as minimal API routes. MapSmsEndpoints registers each handler under module
 * "M13", with View access for reads and Edit access for writes. Every handler first builds an
 * SmsActionContext from the request's session and stops with a session-expired problem when there
 * is none. It then delegates to ISmsService. Results whose status is Success become 200 responses
 * carrying their value, and any other status is turned into a problem response by
 * SmsProblemResults.
 */
namespace SelvoMex.Server.Endpoints;

using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Sms;

/// <summary>Минимальный API журнала исходящих SMS (Этап 13).</summary>
public static class SmsEndpoints
{
    /// <summary>
    /// Shared by the journal GET and the queue POST; the sub-routes below spell out the same prefix
    /// literally.
    /// </summary>
    private const string SmsRoute = "/api/sms";
    private const string TemplatesRoute = "/api/sms-templates";
    /// <summary>
    /// Module key checked by RequirePermission on every route registered here.
    /// </summary>
    private const string SmsModule = "M13";

    /// <summary>Регистрация endpoint-ов SMS.</summary>
    public static void MapSmsEndpoints(this IEndpointRouteBuilder app)
    {
        // Fails at startup rather than at the first request when no route builder is supplied.
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet(SmsRoute, GetJournalAsync)
            .RequirePermission(SmsModule, AccessLevel.View);
        app.MapPost(SmsRoute, QueueAsync)
            .RequirePermission(SmsModule, AccessLevel.Edit);
        app.MapPost("/api/sms/debt-reminders", QueueDebtRemindersAsync)
            .RequirePermission(SmsModule, AccessLevel.Edit);
        // The int constraint means a non-numeric segment such as /api/sms/abc/retry matches no
        // route, so RetryAsync never runs for it.
        app.MapPost("/api/sms/{id:int}/retry", RetryAsync)
            .RequirePermission(SmsModule, AccessLevel.Edit);
        app.MapGet("/api/sms/balance", GetProviderStatusAsync)
            .RequirePermission(SmsModule, AccessLevel.View);
        app.MapGet(TemplatesRoute, GetTemplatesAsync)
            .RequirePermission(SmsModule, AccessLevel.View);
        app.MapPost(TemplatesRoute, SaveTemplateAsync)
            .RequirePermission(SmsModule, AccessLevel.Edit);
    }

    /// <summary>
    /// The optional filters are bound from the query string and passed to SmsJournalFilterDto as
    /// they arrive, nulls included.
    /// </summary>
    private static async Task<IResult> GetJournalAsync(
        ISmsService sms, HttpContext context, CancellationToken cancellationToken,
        SmsStatus? status = null,
        string? search = null,
        DateOnly? fromDate = null,
        DateOnly? toDate = null)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var filter = new SmsJournalFilterDto(status, search, fromDate, toDate);
        var result = await sms.GetJournalAsync(filter, actionContext, cancellationToken);
        return Results.Ok(result);
    }

    private static async Task<IResult> QueueAsync(
        QueueSmsRequest request,
        ISmsService sms,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await sms.QueueAsync(request, actionContext, cancellationToken);
        // Only Success yields 200 with the queued message; every other status, including Invalid,
        // goes through SmsProblemResults.
        return result.Status == SmsOperationStatus.Success
            ? Results.Ok(result.Value)
            : SmsProblemResults.ToProblem(result);
    }

    private static async Task<IResult> QueueDebtRemindersAsync(
        QueueDebtRemindersRequest request,
        ISmsService sms,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // A null request body throws here, before any session check.
        ArgumentNullException.ThrowIfNull(request);
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await sms.QueueDebtRemindersAsync(
            request.PatientIds,
            actionContext,
            cancellationToken);

        // A single Invalid result is treated as a rejection of the whole request and returned as
        // one problem response. Any other shape returns 200 with one outcome per result, including
        // several Invalid entries or a mix of successes and failures.
        if (result.Count == 1
            && result[0].Status == SmsOperationStatus.Invalid)
        {
            return SmsProblemResults.ToProblem(result[0]);
        }

        // IsQueued is true only for Success. Message, ErrorCode and ErrorArgument are copied as
        // the service returned them, so failed entries keep their error fields.
        return Results.Ok(result.Select(r => new QueueDebtReminderOutcome(
            r.Status == SmsOperationStatus.Success,
            r.Value,
            r.ErrorCode,
            r.ErrorArgument)));
    }

    private static async Task<IResult> RetryAsync(
        int id,
        ISmsService sms,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await sms.RetryAsync(id, actionContext, cancellationToken);
        return result.Status == SmsOperationStatus.Success
            ? Results.Ok(result.Value)
            : SmsProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GetProviderStatusAsync(
        ISmsService sms,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Provider status has no failure branch here; whatever the service returns is sent with
        // 200.
        return Results.Ok(await sms.GetProviderStatusAsync(actionContext, cancellationToken));
    }

    private static async Task<IResult> GetTemplatesAsync(
        ISmsService sms, HttpContext context, CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return Results.Ok(await sms.GetTemplatesAsync(actionContext, cancellationToken));
    }

    private static async Task<IResult> SaveTemplateAsync(
        SaveSmsTemplateRequest request,
        ISmsService sms,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await sms.SaveTemplateAsync(request, actionContext, cancellationToken);
        // Saving a template uses the same rule as queuing: Success gives 200 with the saved value,
        // and anything else becomes a problem response.
        return result.Status == SmsOperationStatus.Success
            ? Results.Ok(result.Value)
            : SmsProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Returns null when the request carries no session, which every handler above maps to
    /// SessionExpired. Otherwise it copies the user id, role and workstation id into the context
    /// passed to the service.
    /// </summary>
    private static SmsActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null ? null : new SmsActionContext(
            session.UserId,
            session.Role,
            session.WorkstationId);
    }
}

/// <summary>Запрос массовой отправки напоминаний о долге.</summary>
public sealed record QueueDebtRemindersRequest(IReadOnlyList<int> PatientIds);

/// <summary>Результат отправки одного напоминания о долге из массового запроса.</summary>
public sealed record QueueDebtReminderOutcome(
    bool IsQueued,
    SelvoMex.Domain.Contracts.Sms.SmsMessageRowDto? Message,
    string? ErrorCode,
    string? ErrorArgument);
