using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services;

/// <summary>
/// Holds the current operator's authenticated session, both in memory for the lifetime of
/// the process and persisted on disk so the same operator is not forced to log in again
/// after a restart.
/// </summary>
public interface ISessionService
{
    /// <summary>Whether an authenticated session currently exists (locked or not).</summary>
    bool IsAuthenticated { get; }

    /// <summary>Whether the current session is locked pending an unlock from a real login.</summary>
    bool IsLocked { get; }

    /// <summary>Current session token, or null when not authenticated.</summary>
    string? Token { get; }

    /// <summary>Authenticated operator and screen scopes, or null when not authenticated.</summary>
    LoggedInUserDto? CurrentUser { get; }

    /// <summary>Local timestamp of the most recent successful login, or null when not authenticated.</summary>
    DateTime? LoginAtLocal { get; }

    /// <summary>Local timestamp when the current session was locked, or null when not locked.</summary>
    DateTime? LockedAtLocal { get; }

    /// <summary>
    /// Resolves the access level this session holds on one screen. Unauthenticated sessions
    /// and screens the account was never granted both resolve to
    /// <see cref="Domain.Enums.AccessLevel.None"/>, so callers never branch on presence.
    /// </summary>
    /// <param name="moduleCode">
    /// One of the constants on <see cref="Domain.Contracts.Auth.SecurityModuleCatalog"/>.
    /// </param>
    AccessLevel GetAccessLevel(string moduleCode);

    /// <summary>Stores a freshly authenticated session, replacing any existing one.</summary>
    void Open(LoginResultDto login);

    /// <summary>Locks the session pending an unlock from a real login.</summary>
    void Lock();

    /// <summary>Unlocks a previously locked session in place, without replacing its state.</summary>
    void Unlock(LoginResultDto login);

    /// <summary>Closes the session and discards any locally stored state.</summary>
    void Close();

    /// <summary>Raised on any authentication state transition (open, lock, unlock, close).</summary>
    event EventHandler? StateChanged;
}
