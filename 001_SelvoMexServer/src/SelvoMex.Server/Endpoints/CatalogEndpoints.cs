/*
 * Maps the catalog settings routes of module M18: dental act listing, next-code suggestion,
 * create, update and delete, plus a medication import from an uploaded file. Handlers that change
 * data build a SettingActionContext from the session, reply session-expired when none exists, and
 * pass the context to ICatalogService. Results that carry a value become 200 through ToResult,
 * while delete answers 204 on success. Every non-Success status is converted by
 * SettingProblemResults.
 */
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Settings;

namespace SelvoMex.Server.Endpoints;

public static class CatalogEndpoints
{
    // Catalogue (M18) : actes dentaires + importeur médicaments.
    // La liste des actes exige le M18 à Read, les autres routes le M18 à Write.

    private const string ActsRoute = "/api/settings/acts";
    private const string MedicationsRoute = "/api/settings/medications/import";

    public static void MapCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(ActsRoute, ListActsAsync).RequirePermission("M18", AccessLevel.Read);
        // Although it is a GET, the code suggestion requires Write, unlike the act list. The
        // literal next-code segment cannot be taken for an act id, because those routes only match
        // integers.
        app.MapGet("/api/settings/acts/next-code", SuggestCodeAsync).RequirePermission("M18", AccessLevel.Write);
        app.MapPost(ActsRoute, CreateActAsync).RequirePermission("M18", AccessLevel.Write);
        app.MapPut("/api/settings/acts/{actId:int}", UpdateActAsync).RequirePermission("M18", AccessLevel.Write);
        app.MapDelete("/api/settings/acts/{actId:int}", DeleteActAsync).RequirePermission("M18", AccessLevel.Write);
        // Minimal API endpoints that bind IFormFile enforce antiforgery validation by default;
        // DisableAntiforgery lets clients post the file without an antiforgery token.
        app.MapPost(MedicationsRoute, ImportMedicationsAsync).RequirePermission("M18", AccessLevel.Write).DisableAntiforgery();
    }

    /// <summary>
    /// search and category are optional query values; when they are absent they reach the service
    /// as null.
    /// </summary>
    private static async Task<IResult> ListActsAsync(ICatalogService catalog, CancellationToken cancellationToken, string? search = null, ActCategory? category = null)
        => Results.Ok(await catalog.ListActsAsync(search, category, cancellationToken));

    private static async Task<IResult> SuggestCodeAsync(ActCategory category, ICatalogService catalog, CancellationToken cancellationToken)
        => Results.Ok(await catalog.SuggestCodeAsync(category, cancellationToken));

    private static async Task<IResult> CreateActAsync(SaveDentalActRequest request, HttpContext context, ICatalogService catalog, CancellationToken cancellationToken)
    {
        SettingActionContext? actionContext = GetActionContext(context);
        return actionContext is null
            ? ProblemResults.SessionExpired()
            : ToResult(await catalog.CreateActAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> UpdateActAsync(int actId, SaveDentalActRequest request, HttpContext context, ICatalogService catalog, CancellationToken cancellationToken)
    {
        SettingActionContext? actionContext = GetActionContext(context);
        return actionContext is null
            ? ProblemResults.SessionExpired()
            : ToResult(await catalog.UpdateActAsync(actId, request, actionContext, cancellationToken));
    }

    private static async Task<IResult> DeleteActAsync(int actId, HttpContext context, ICatalogService catalog, CancellationToken cancellationToken)
    {
        SettingActionContext? actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Delete returns no value, so it is mapped here rather than through ToResult, and success
        // yields 204 No Content.
        SettingOperationResult result = await catalog.DeleteActAsync(actId, actionContext, cancellationToken);
        return result.Status == SettingOperationStatus.Success
            ? Results.NoContent()
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ImportMedicationsAsync(IFormFile file, HttpContext context, ICatalogService catalog, CancellationToken cancellationToken)
    {
        // A missing file throws instead of returning a problem response, and this check runs
        // before the session lookup.
        ArgumentNullException.ThrowIfNull(file);

        SettingActionContext? actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // await using keeps the upload stream open for the whole import and disposes of it once
        // the service call ends, even if that call throws.
        await using Stream content = file.OpenReadStream();
        SettingOperationResult<MedicationImportResultDto> result = await catalog.ImportMedicationsAsync(content, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static IResult ToResult<TValue>(SettingOperationResult<TValue> result)
        => result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);

    private static SettingActionContext? GetActionContext(HttpContext context)
        => context.GetSession() is { } session ? new SettingActionContext(session.UserId, session.Role, session.WorkstationId) : null;
}
