/*
 * Registers the HTTP routes under /api/system and implements their handlers. Health, version and
 * demo-access are mapped without RequireSession, the license and fresh-start routes require one,
 * and a ping route exists only in Development. Each session-bound handler reads the session from
 * the HttpContext and packs its user, role and workstation into a SettingActionContext. It then
 * delegates to ILicenseService or FreshStartService and turns a Success status into 200 with the
 * value, and any other status into a problem response. Handlers share no state beyond the
 * constants, and each request's dependencies are bound as handler parameters.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Licensing;
using SelvoMex.Services.Settings;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Uygulama ve sunucu düzeyi uç noktalar: sağlık, sürüm, demo erişimi, lisans ve sıfırdan başlangıç.
/// </summary>
public static class SystemEndpoints
{
    /// <summary>
    /// Reported by the health endpoint when the database accepts a connection; DegradedStatus is
    /// used otherwise, and both come back with HTTP 200.
    /// </summary>
    private const string HealthyStatus = "Healthy";
    private const string DegradedStatus = "Degraded";
    private const string DemoUsernamePrefix = "demo.";

    /// <summary>
    /// Extension method called once at startup; the environment decides whether the diagnostic ping
    /// route is added to the group.
    /// </summary>
    public static void MapSystemEndpoints(this IEndpointRouteBuilder app, IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);

        var group = app.MapGroup("/api/system");

        group.MapGet("/health", GetHealthAsync);
        group.MapGet("/version", GetVersion);
        group.MapGet("/demo-access", GetDemoAccessAsync);
        // GET and POST on the same path resolve to separate handlers, so reading status and
        // activating share one URL.
        group.MapGet("/license", GetLicenseAsync).RequireSession();
        group.MapPost("/license", ActivateLicenseAsync).RequireSession();
        group.MapPost("/license/online", ActivateLicenseOnlineAsync).RequireSession();
        group.MapGet("/fresh-start", PreviewFreshStartAsync).RequireSession();
        group.MapPost("/fresh-start", ExecuteFreshStartAsync).RequireSession();

        // Outside Development the ping route is never mapped, so requests to it fall through as
        // unmatched.
        if (environment.IsDevelopment())
        {
            group.MapPost("/ping-event", PingEventAsync).RequireSession();
        }
    }

    private static async Task<IResult> GetLicenseAsync(ILicenseService licenses, CancellationToken cancellationToken)
    {
        return Results.Ok(await licenses.GetStatusAsync(cancellationToken));
    }

    /// <summary>
    /// Offers login hints only while the license state is Demo or DevelopmentBypass and an active
    /// user named admin exists.
    /// </summary>
    private static async Task<IResult> GetDemoAccessAsync(
        SelvoMexDbContext db,
        ILicenseService licenses,
        CancellationToken cancellationToken)
    {
        var state = (await licenses.GetStatusAsync(cancellationToken)).State;
        if (state is not (LicenseState.Demo or LicenseState.DevelopmentBypass))
        {
            return Results.Ok(new DemoAccessDto(false, []));
        }

        // Only the role is projected; when no active admin row matches, FirstOrDefaultAsync yields
        // the role type's default value.
        var admin = await db.Users
            .AsNoTracking()
            .Where(u => u.Username == "admin" && u.IsActive)
            .Select(u => u.Role)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing admin and an admin whose role equals the default value look the same here, and
        // both produce an empty, disabled response.
        if (admin == default)
        {
            return Results.Ok(new DemoAccessDto(false, []));
        }

        // The returned account carries a fixed username and password together with the admin's
        // role rendered as text.
        return Results.Ok(new DemoAccessDto(
            true,
            [new DemoAccountDto("admin", "admin1234", admin.ToString())]));
    }

    private static async Task<IResult> ActivateLicenseAsync(
        [FromBody] ActivateLicenseRequest request,
        HttpContext context,
        ILicenseService licenses,
        CancellationToken cancellationToken)
    {
        // The route already requires a session, but GetSession can still return null, so the
        // handler answers with a session-expired problem instead of dereferencing it.
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The caller's user, role and workstation are passed as context, and the service's result
        // status decides the HTTP response.
        var result = await licenses.ActivateAsync(
            request,
            new SettingActionContext(session.UserId, session.Role, session.WorkstationId),
            cancellationToken);

        // Only Success maps to 200 with the value; every other status is translated by
        // SettingProblemResults.
        return result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ActivateLicenseOnlineAsync(
        [FromBody] ActivateOnlineRequest request,
        HttpContext context,
        ILicenseService licenses,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Same flow as the offline activation, but the request type and service method are the
        // online variants.
        var result = await licenses.ActivateOnlineAsync(
            request,
            new SettingActionContext(session.UserId, session.Role, session.WorkstationId),
            cancellationToken);

        return result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> PreviewFreshStartAsync(
        HttpContext context,
        FreshStartService freshStart,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Preview takes no body and returns what the service reports for the caller's context.
        var result = await freshStart.PreviewAsync(
            new SettingActionContext(session.UserId, session.Role, session.WorkstationId),
            cancellationToken);

        return result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ExecuteFreshStartAsync(
        [FromBody] FreshStartRequest request,
        HttpContext context,
        FreshStartService freshStart,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Execution takes the request body, unlike the preview, and is mapped to POST on the same
        // path.
        var result = await freshStart.ExecuteAsync(
            request,
            new SettingActionContext(session.UserId, session.Role, session.WorkstationId),
            cancellationToken);

        return result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GetHealthAsync(
        SelvoMexDbContext db,
        CancellationToken cancellationToken)
    {
        // When the connection fails, migrations are not queried and lastMigration stays null.
        var databaseConnected = await db.Database.CanConnectAsync(cancellationToken);
        string? lastMigration = null;

        if (databaseConnected)
        {
            var applied = await db.Database.GetAppliedMigrationsAsync(cancellationToken);
            // Takes the last entry of the applied list, or null when no migration has been
            // applied.
            lastMigration = applied.LastOrDefault();
        }

        return Results.Ok(new HealthDto(
            databaseConnected ? HealthyStatus : DegradedStatus,
            databaseConnected,
            lastMigration,
            ServerVersion.Current));
    }

    private static IResult GetVersion()
    {
        return Results.Ok(new VersionDto(ServerVersion.Current));
    }

    /// <summary>
    /// Broadcasts a synthetic PatientCall so event delivery can be checked without real queue data.
    /// </summary>
    private static async Task<IResult> PingEventAsync(
        HttpContext context,
        IEventBroadcaster eventBroadcaster,
        IClock clock,
        CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // A fresh Guid, the clock's current UTC time and the caller's workstation are real; the
        // queue entry, patient and ticket fields are all zero.
        var envelope = new PatientCall(
            Guid.NewGuid(),
            clock.UtcNow,
            session.WorkstationId,
            WaitingQueueEntryId: 0,
            PatientId: 0,
            TicketNumber: 0);

        // The broadcast is awaited before replying, and the response is 202 Accepted with no body.
        await eventBroadcaster.BroadcastAsync(envelope, cancellationToken);
        return Results.Accepted();
    }
}
