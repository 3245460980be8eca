/*
 * Enforces the license access level on each request that reaches it. Requests under the auth,
 * license, demo-access and backup prefixes pass without a license lookup. For the rest, the level
 * is fetched per request, using the request-abort token. Blocked refuses every method, Full passes
 * every method, and any other level passes only reads, refusing POST, PUT, PATCH and DELETE. A
 * refusal writes a 403 ERR-M18-12 problem and ends the pipeline without calling the next delegate.
 */
using SelvoMex.Services.Licensing;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Sprovodi ograničenu licencu kao read-only pristup, a blokiranu odbija u potpunosti.
/// </summary>
public sealed class LicenseReadOnlyMiddleware
{
    /// <summary>Auth, licencne i backup putanje ostaju dostupne čak i za isteklu licencu.</summary>
    private static readonly string[] AlwaysAllowed =
    [
        "/api/auth",
        "/api/system/license",
        "/api/system/demo-access",
        "/api/backups"
    ];

    /// <summary>HTTP metode koje mijenjaju podatke.</summary>
    private static readonly string[] WriteMethods = ["POST", "PUT", "PATCH", "DELETE"];
    /// <summary>
    /// Next component in the pipeline; called only when the request is let through.
    /// </summary>
    private readonly RequestDelegate _next;

    /// <summary>Inicijalizuje instancu.</summary>
    public LicenseReadOnlyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>Invokes the operation.</summary>
    public async Task InvokeAsync(HttpContext context, ILicenseService licenses)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(licenses);

        // Segment matching: "/api/auth/login" matches the "/api/auth" prefix, but "/api/authx"
        // does not; case is ignored.
        if (IsAlwaysAllowed(context.Request.Path))
        {
            await _next(context);
            return;
        }

        // Fetched only after the allow-list check, so allowed paths never touch the license
        // service.
        SelvoMex.Domain.Enums.LicenseAccessLevel level = await licenses.GetAccessLevelAsync(context.RequestAborted);
        if (level == SelvoMex.Domain.Enums.LicenseAccessLevel.Blocked)
        {
            await Refuse(context);
            return;
        }

        // Example: under a level that is neither Full nor Blocked, a GET passes while a POST falls
        // through to Refuse below.
        if (level == SelvoMex.Domain.Enums.LicenseAccessLevel.Full || !IsWrite(context.Request))
        {
            await _next(context);
            return;
        }

        await Refuse(context);
    }
    /// <summary>
    /// The problem is executed straight onto the response, since no endpoint runs for a refused
    /// request.
    /// </summary>
    private static async Task Refuse(HttpContext context)
    {
        await ProblemResults.Create(403, "ERR-M18-12").ExecuteAsync(context);
    }

    /// <summary>
    /// Methods not listed, such as GET, HEAD or OPTIONS, count as reads; comparison ignores case.
    /// </summary>
    private static bool IsWrite(HttpRequest request) => Array.Exists(
        WriteMethods,
        method => string.Equals(request.Method, method, StringComparison.OrdinalIgnoreCase));

    private static bool IsAlwaysAllowed(PathString path) => Array.Exists(
        AlwaysAllowed,
        prefix => path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase));
}
