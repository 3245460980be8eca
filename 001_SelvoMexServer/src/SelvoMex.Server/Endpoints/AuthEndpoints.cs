/*
 * Handles login, logout and password change under /api/auth. Login runs trimmed-input checks, the
 * throttle, a case-insensitive user lookup, password verification and an active-account check,
 * then opens a session and returns its token with the user profile and role permissions. Each
 * refused login path after the empty-field check writes and saves its own audit row, but only
 * wrong credentials count against the throttle. Logout and password change read the session that
 * RequireSession attached to the request. Log calls go through source-generated LoggerMessage
 * methods, so no username is ever passed to the logger.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Endpoints d'authentification (RG-M16-001, 002, 003, 005, 006).
/// </summary>
public static partial class AuthEndpoints
{
    /// <summary>
    /// Values written to AuditLog.Action to tell successful logins apart from refused ones.
    /// </summary>
    private const string LoginAction = "Login";
    private const string LoginFailedAction = "LoginFailed";

    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/auth");

        // POST /api/auth/login : non authentifié.
        group.MapPost("/login", LoginAsync);

        // POST /api/auth/logout : exige une session valide.
        group.MapPost("/logout", Logout).RequireSession();

        // POST /api/auth/change-password : exige une session valide.
        group.MapPost("/change-password", ChangePasswordAsync).RequireSession();
    }

    private static async Task<IResult> LoginAsync(
        LoginRequest request,
        SelvoMexDbContext db,
        IPasswordHasher passwordHasher,
        ISessionStore sessionStore,
        ILoginThrottle loginThrottle,
        IClock clock,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // The logger category is the AuthEndpoints type, the same as in Logout and
        // ChangePasswordAsync.
        ILogger logger = loggerFactory.CreateLogger(typeof(AuthEndpoints));

        // A null username becomes empty and surrounding spaces are trimmed, so " alice " and
        // "alice" share the same throttle key, lookup and audit EntityId.
        string username = request.Username?.Trim() ?? string.Empty;
        string workstationId = request.WorkstationId.ToString();

        // Champs obligatoires vides = échec applicatif standard.
        if (username.Length == 0 || string.IsNullOrEmpty(request.Password))
        {
            // Empty fields get the same code as bad credentials, but nothing is audited and no
            // throttle failure is registered.
            return ProblemResults.Create(StatusCodes.Status401Unauthorized, "ERR-M16-01");
        }

        // RG-M16-003 : temporisation progressive, la tentative refusée est tracée.
        if (loginThrottle.TryGetRetrySeconds(username, out int retryAfterSeconds))
        {
            // The throttle is checked before any database lookup, so the audit row has no user id;
            // RegisterFailure is not called here.
            await AuditLoginFailedAsync(db, clock, username, userId: null, workstationId, cancellationToken);
            LogLoginThrottled(logger, retryAfterSeconds);
            // retryAfterSeconds is returned as an extra problem field so the client can show the
            // wait.
            return ProblemResults.Create(
                StatusCodes.Status429TooManyRequests,
                "ERR-M16-03",
                new Dictionary<string, object?>(StringComparer.Ordinal) { ["retryAfterSeconds"] = retryAfterSeconds });
        }

        // Escaping makes ILike act as a case-insensitive equality test; for example "a_b" becomes
        // "a\_b" and no longer matches "axb".
        string likePattern = EscapeLikePattern(username);
        // If several stored usernames differ only by case, whichever row the database returns
        // first is used.
        User? user = await db.Users
            .FirstOrDefaultAsync(
                u => EF.Functions.ILike(u.Username, likePattern),
                cancellationToken);

        // An unknown user and a wrong password give the same response, and both count as a
        // throttle failure.
        if (user is null || !passwordHasher.Verify(request.Password, user.PasswordHash))
        {
            // Failures are keyed by the trimmed username as typed, not by the user id.
            loginThrottle.RegisterFailure(username);
            await AuditLoginFailedAsync(db, clock, username, user?.Id, workstationId, cancellationToken);
            LogLoginFailed(logger);
            return ProblemResults.Create(StatusCodes.Status401Unauthorized, "ERR-M16-01");
        }

        // This is checked only after the password matches, so a disabled account is revealed only
        // to someone who knows its password; the throttle is neither credited nor charged.
        if (!user.IsActive)
        {
            await AuditLoginFailedAsync(db, clock, username, user.Id, workstationId, cancellationToken);
            LogLoginRefusedDisabled(logger, user.Id);
            return ProblemResults.Create(StatusCodes.Status403Forbidden, "ERR-M16-02");
        }

        // Clears the throttle state for this username before the session is created.
        loginThrottle.RegisterSuccess(username);
        user.LastLoginAtUtc = clock.UtcNow;

        db.AuditLogs.Add(new AuditLog
        {
            EntityType = "User",
            EntityId = user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Action = LoginAction,
            UserId = user.Id,
            WorkstationId = workstationId,
            OccurredAtUtc = clock.UtcNow
        });
        // A single save persists both LastLoginAtUtc and the success audit row.
        await db.SaveChangesAsync(cancellationToken);

        // A role value outside the enum, such as an out-of-range number, falls back to
        // Receptionniste instead of failing the login.
        WorkstationRole role = Enum.IsDefined(request.WorkstationRole)
            ? request.WorkstationRole
            : WorkstationRole.Receptionniste;

        // The ticket carries both the account role and the workstation role chosen by the client.
        SessionTicket ticket = sessionStore.Create(user.Id, user.Username, user.Role, request.WorkstationId, role);

        // Permissions are selected by the account role, not the workstation role; comparing as int
        // keeps the filter a plain integer match, and sorting by ModuleCode gives a stable order.
        List<PermissionDto> permissions = await db.Permissions
            .Where(p => (int)p.Role == (int)user.Role)
            .OrderBy(p => p.ModuleCode)
            .Select(p => new PermissionDto(p.ModuleCode, p.AccessLevel))
            .ToListAsync(cancellationToken);

        LogLoginSucceeded(logger, user.Id, request.WorkstationId);
        return Results.Ok(
            new LoginResultDto(
                ticket.Token,
                new LoggedInUserDto(
                    user.Id,
                    user.Username,
                    user.FullName,
                    user.Role,
                    user.ForcePasswordChange,
                    user.PreferredLanguage,
                    user.PreferredTheme),
                permissions));
    }

    private static IResult Logout(HttpContext context, ISessionStore sessionStore, ILoggerFactory loggerFactory)
    {
        // RequireSession should already have rejected requests without a session, so this null
        // check is a fallback.
        SessionTicket? session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Only the presented token is revoked; other sessions of the same user stay open.
        sessionStore.Revoke(session.Token);
        LogLogout(loggerFactory.CreateLogger(typeof(AuthEndpoints)), session.UserId);
        return Results.NoContent();
    }

    private static async Task<IResult> ChangePasswordAsync(
        ChangePasswordRequest request,
        HttpContext context,
        SelvoMexDbContext db,
        IPasswordHasher passwordHasher,
        ISessionStore sessionStore,
        IClock clock,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        SessionTicket? session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The user is reloaded on each call so that a deactivation or deletion since login is
        // caught.
        User? user = await db.Users
            .FirstOrDefaultAsync(u => u.Id == session.UserId, cancellationToken);

        // Session valide mais compte désactivé ou disparu depuis.
        if (user is null || !user.IsActive)
        {
            // Revoking here means the stale session cannot be used for any later request.
            sessionStore.Revoke(session.Token);
            return ProblemResults.SessionExpired();
        }

        // RG-M16-005 : restrictif, l'ancien mot de passe est toujours exigé (ForcePasswordChange peut être false).
        if (string.IsNullOrEmpty(request.CurrentPassword) || !passwordHasher.Verify(request.CurrentPassword, user.PasswordHash))
        {
            // Checks run in order: current password, then confirmation, then policy, so the client
            // sees the first failing rule's code.
            return ProblemResults.Create(StatusCodes.Status400BadRequest, "ERR-M16-06");
        }

        // Ordinal comparison makes confirmation case-sensitive.
        if (!string.Equals(request.NewPassword, request.ConfirmNewPassword, StringComparison.Ordinal))
        {
            return ProblemResults.Create(StatusCodes.Status400BadRequest, "ERR-M16-05");
        }

        if (!PasswordPolicy.IsSatisfiedBy(request.NewPassword))
        {
            return ProblemResults.Create(StatusCodes.Status400BadRequest, "ERR-M16-04");
        }

        // The session stays valid after the change, and the user is recorded as their own updater.
        user.PasswordHash = passwordHasher.Hash(request.NewPassword);
        user.ForcePasswordChange = false;
        user.UpdatedAtUtc = clock.UtcNow;
        user.UpdatedByUserId = user.Id;

        await db.SaveChangesAsync(cancellationToken);

        LogPasswordChanged(loggerFactory.CreateLogger(typeof(AuthEndpoints)), user.Id);
        return Results.NoContent();
    }

    /// <summary>
    /// Trace une tentative de connexion refusée dans l'AuditLog (RG-M16-001/002/003). Sauvegarde immédiate
    /// car les chemins d'erreur ne sauvegardent pas d'autres entités.
    /// </summary>
    private static async Task AuditLoginFailedAsync(
        SelvoMexDbContext db,
        IClock clock,
        string username,
        int? userId,
        string workstationId,
        CancellationToken cancellationToken)
    {
        // EntityId holds the typed username rather than an id, because the account may not exist.
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = "User",
            EntityId = username,
            Action = LoginFailedAction,
            UserId = userId,
            WorkstationId = workstationId,
            OccurredAtUtc = clock.UtcNow
        });
        // Saved immediately so each refused attempt is recorded even though the caller returns
        // right after.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Échappe les caractères joker d'un motif LIKE avec ILIKE (séquence d'échappement <c>\</c>), pour que
    /// <c>%</c> et <c>_</c> soient traités comme littéraux plutôt que comme des jokers.
    /// </summary>
    private static string EscapeLikePattern(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// The workstation is logged as its Guid, unlike the audit rows, which store its string form.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Connexion reussie de l'utilisateur {UserId} depuis le poste {WorkstationId}")]
    private static partial void LogLoginSucceeded(ILogger logger, int userId, Guid workstationId);

    // Nom d'utilisateur volontairement non journalisé (donnée sensible, jamais loggée).
    [LoggerMessage(Level = LogLevel.Information, Message = "Tentative de connexion echouee (identifiants invalides)")]
    private static partial void LogLoginFailed(ILogger logger);

    /// <summary>
    /// Logged at Warning, together with the refused login for the disabled account, because it is
    /// logged only after the password matched.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Tentative de connexion refusee : compte {UserId} desactive")]
    private static partial void LogLoginRefusedDisabled(ILogger logger, int userId);

    /// <summary>
    /// Only the wait is logged, not the username that triggered it.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Tentative de connexion temporisee (RG-M16-003), reessai dans {RetryAfterSeconds} s")]
    private static partial void LogLoginThrottled(ILogger logger, int retryAfterSeconds);

    [LoggerMessage(Level = LogLevel.Information, Message = "Deconnexion de l'utilisateur {UserId}")]
    private static partial void LogLogout(ILogger logger, int userId);

    /// <summary>
    /// Logged only after the new hash has been saved.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Mot de passe change par l'utilisateur {UserId} (RG-M16-005/006)")]
    private static partial void LogPasswordChanged(ILogger logger, int userId);
}
