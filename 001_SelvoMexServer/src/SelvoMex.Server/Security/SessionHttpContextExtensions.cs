using SelvoMex.Services.Security;

namespace SelvoMex.Server.Security;

/// <summary>
/// Porte la session résolue par <see cref="SessionTokenMiddleware"/> dans les
/// <see cref="HttpContext.Items"/> de la requête.
/// </summary>
public static class SessionHttpContextExtensions
{
    private const string SessionKey = "SelvoMex.Session";

    /// <summary>Session de la requête, ou <c>null</c> sans jeton valide.</summary>
    public static SessionTicket? GetSession(this HttpContext context) =>
        context.Items.TryGetValue(SessionKey, out object? value) ? value as SessionTicket : null;

    /// <summary>Attache la session validée à la requête.</summary>
    public static void SetSession(this HttpContext context, SessionTicket? ticket) => context.Items[SessionKey] = ticket;
}
