using SelvoMex.Server.Infrastructure;
using SelvoMex.Services.Security;
namespace SelvoMex.Server.Security;
/// <summary>
/// Middleware zona Bearer auth-a: izvlači token iz Authorization headera
/// (ili iz <c>?access_token=</c> za SignalR) i ako postoji zapis u
/// <see cref="ISessionStore"/>, postavlja sesiju u <c>HttpContext</c>.
/// </summary>
public sealed class SessionTokenMiddleware
{
    private const string BearerPrefix = "Bearer ";
    private const string HubPathPrefix = "/hubs";

    private readonly RequestDelegate _next;
    private readonly ISessionStore _sessionStore;

    /// <summary>Inicijalizuje instancu sa sljedećim delegatom u pipeline-u i session store-om.</summary>
    public SessionTokenMiddleware(RequestDelegate next, ISessionStore sessionStore)
    {
        _next = next;
        _sessionStore = sessionStore;
    }

    /// <summary>
    /// Pokušava da ubaci sesiju u kontekst; <c>/hubs</c> bez validne sesije
    /// odmah vraća 401 <c>ERR-M16-12</c> i ne ide dalje, da hub connection
    /// ostane nedostupan za neauthentifikovane klijente.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        string? token = ExtractToken(context);
        // The session is set before the hub check below, so a valid query token satisfies it. An
        // unknown token is not rejected here, and non-hub requests continue without a session.
        if (token is not null && _sessionStore.TryGet(token, out SessionTicket? ticket))
        {
            context.SetSession(ticket);
        }

        // /hubs zahtijeva sesiju već na connect-u — REST auth ide na HTTP-u,
        // a hub connection-i nemaju header-e pa se token šalje u query-ju.
        if (context.Request.Path.StartsWithSegments(HubPathPrefix) && context.GetSession() is null)
        {
            await ProblemResults.SessionExpired().ExecuteAsync(context);
            return;
        }

        await _next(context);
    }

    /// <summary>
    /// Izvlači Bearer token iz <c>Authorization</c> headera ili — za
    /// <c>/hubs</c> putanje — iz <c>?access_token=</c> query-ja. Vraća
    /// <c>null</c> kada token nije prisutan.
    /// </summary>
    private static string? ExtractToken(HttpContext context)
    {
        string authorization = context.Request.Headers.Authorization.ToString();
        // The header wins over the query string. The prefix check ignores case, so "bearer abc"
        // yields "abc".
        if (authorization.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return authorization[BearerPrefix.Length..].Trim();
        }

        // The query token is read only on /hubs paths, so on REST paths it is ignored. An empty
        // value counts as no token.
        if (context.Request.Path.StartsWithSegments(HubPathPrefix)
            && context.Request.Query.TryGetValue("access_token", out Microsoft.Extensions.Primitives.StringValues queryToken))
        {
            string value = queryToken.ToString();
            return value.Length > 0 ? value : null;
        }

        return null;
    }
}
