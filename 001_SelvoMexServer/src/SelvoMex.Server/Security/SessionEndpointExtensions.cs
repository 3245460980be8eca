using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;

namespace SelvoMex.Server.Security;

/// <summary>
/// Filtres d'endpoint de la sécurité : session obligatoire (401 <c>ERR-M16-12</c>) et
/// niveau d'accès du rôle sur un module (403 <c>ERR-M16-07</c>), lu dans la table des
/// permissions à chaque requête.
/// </summary>
public static class SessionEndpointExtensions
{
    /// <summary>Refuse la requête sans session valide.</summary>
    public static TBuilder RequireSession<TBuilder>(this TBuilder builder)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
            context.HttpContext.GetSession() is null ? ProblemResults.SessionExpired() : await next(context));

    /// <summary>
    /// Refuse la requête sans session, ou quand le rôle de la session n'a pas au moins
    /// <paramref name="level"/> sur <paramref name="moduleCode"/>.
    /// </summary>
    public static TBuilder RequirePermission<TBuilder>(
        this TBuilder builder, string moduleCode, AccessLevel level = AccessLevel.Read)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var session = context.HttpContext.GetSession();
            if (session is null)
            {
                return ProblemResults.SessionExpired();
            }

            var db = context.HttpContext.RequestServices.GetRequiredService<SelvoMexDbContext>();
            bool allowed = await db.Permissions.AnyAsync(
                p => p.Role == session.Role && p.ModuleCode == moduleCode && p.AccessLevel >= level,
                context.HttpContext.RequestAborted);
            return allowed ? await next(context) : ProblemResults.AccessDenied();
        });
}
