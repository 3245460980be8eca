/*
 * Serves the cabinet settings and the caller's own preferences over HTTP. The cabinet identity,
 * logo, sequences and reminder routes all require module "M18": Read for GET and Write for PUT,
 * POST and DELETE. Their write handlers build a SettingActionContext from the session before
 * calling ISettingService. The two preference routes need only a session and take the user id from
 * it rather than from the route. Setting results go through ToResult, while preference results map
 * null to 404.
 */
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Settings;

namespace SelvoMex.Server.Endpoints;

public static class SettingsEndpoints
{
    private const string CabinetRoute = "/api/settings/cabinet";
    private const string CabinetLogoRoute = "/api/settings/cabinet/logo";
    private const string SequencesRoute = "/api/settings/sequences";
    private const string RemindersRoute = "/api/settings/reminders";
    private const string PreferencesRoute = "/api/me/preferences";

    public static void MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(CabinetRoute, GetCabinetIdentityAsync)
            .RequirePermission("M18", AccessLevel.Read);

        app.MapPut(CabinetRoute, SaveCabinetIdentityAsync)
            .RequirePermission("M18", AccessLevel.Write);

        app.MapGet(CabinetLogoRoute, GetCabinetLogoAsync)
            .RequirePermission("M18", AccessLevel.Read);

        // DisableAntiforgery turns off the antiforgery token check that ASP.NET Core otherwise
        // applies to endpoints binding form data such as an IFormFile. The upload therefore
        // accepts a multipart post without a token.
        app.MapPost(CabinetLogoRoute, UploadCabinetLogoAsync)
            .RequirePermission("M18", AccessLevel.Write)
            .DisableAntiforgery();

        app.MapDelete(CabinetLogoRoute, RemoveCabinetLogoAsync)
            .RequirePermission("M18", AccessLevel.Write);

        app.MapGet(SequencesRoute, GetSequencesAsync)
            .RequirePermission("M18", AccessLevel.Read);

        app.MapGet(RemindersRoute, GetReminderSettingsAsync)
            .RequirePermission("M18", AccessLevel.Read);

        app.MapPut(RemindersRoute, SaveReminderSettingsAsync)
            .RequirePermission("M18", AccessLevel.Write);

        // These routes check only that a session exists, not any module permission.
        app.MapGet(PreferencesRoute, GetPreferencesAsync)
            .RequireSession();

        app.MapPut(PreferencesRoute, SavePreferencesAsync)
            .RequireSession();
    }

    private static async Task<IResult> GetCabinetIdentityAsync(
        ISettingService settingService,
        CancellationToken cancellationToken) =>
        Results.Ok(await settingService.GetCabinetIdentityAsync(cancellationToken));

    private static async Task<IResult> SaveCabinetIdentityAsync(
        SaveCabinetIdentityRequest request,
        HttpContext context,
        ISettingService settingService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await settingService.SaveCabinetIdentityAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> GetCabinetLogoAsync(
        ISettingService settingService,
        CancellationToken cancellationToken)
    {
        // A null result becomes 404. Otherwise the bytes are sent with the content type carried
        // alongside them.
        var file = await settingService.OpenCabinetLogoAsync(cancellationToken);
        return file is null
            ? Results.NotFound()
            : Results.Bytes(file.Content, file.ContentType);
    }

    private static async Task<IResult> UploadCabinetLogoAsync(
        IFormFile file,
        HttpContext context,
        ISettingService settingService,
        CancellationToken cancellationToken)
    {
        // Throws if binding produced no file, before the session check, so a missing upload
        // surfaces as an exception rather than a problem response.
        ArgumentNullException.ThrowIfNull(file);

        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The stream is disposed when this method returns, so SaveCabinetLogoAsync must finish
        // reading it before its task completes. The service receives only the stream, not the file
        // name or the declared content type.
        await using var content = file.OpenReadStream();
        var result = await settingService.SaveCabinetLogoAsync(content, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> RemoveCabinetLogoAsync(
        HttpContext context,
        ISettingService settingService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await settingService.RemoveCabinetLogoAsync(actionContext, cancellationToken));
    }

    private static async Task<IResult> GetSequencesAsync(
        ISettingService settingService,
        CancellationToken cancellationToken) =>
        Results.Ok(await settingService.GetSequencesAsync(cancellationToken));

    private static async Task<IResult> GetReminderSettingsAsync(
        ISettingService settingService,
        CancellationToken cancellationToken) =>
        Results.Ok(await settingService.GetReminderSettingsAsync(cancellationToken));

    private static async Task<IResult> SaveReminderSettingsAsync(
        SaveReminderSettingsRequest request,
        HttpContext context,
        ISettingService settingService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await settingService.SaveReminderSettingsAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> GetPreferencesAsync(
        HttpContext context,
        IUserPreferenceService preferences,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The user id comes from the session. A null result becomes 404 rather than an empty 200.
        var result = await preferences.GetAsync(session.UserId, cancellationToken);
        return result is null ? Results.NotFound() : Results.Ok(result);
    }

    private static async Task<IResult> SavePreferencesAsync(
        SaveUserPreferencesRequest request,
        HttpContext context,
        IUserPreferenceService preferences,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Whatever SaveAsync returns is echoed as 200 when it is not null; null gives 404, as in
        // the read.
        var result = await preferences.SaveAsync(session.UserId, request, cancellationToken);
        return result is null ? Results.NotFound() : Results.Ok(result);
    }

    /// <summary>
    /// Same shape as the revenue mapping but over SettingOperationResult. Succeeded gives 200 with
    /// Value, and any other status goes to SettingProblemResults.ToProblem.
    /// </summary>
    private static IResult ToResult<TValue>(SettingOperationResult<TValue> result)
    {
        return result.Status == SettingOperationStatus.Succeeded
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Returns null without a session so each write handler can answer SessionExpired before
    /// calling the service. Role and workstation id travel with the user id into the service.
    /// </summary>
    private static SettingActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new SettingActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
