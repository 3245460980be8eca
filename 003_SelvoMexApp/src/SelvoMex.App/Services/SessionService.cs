/*
 * Keeps the signed-in operator's session in memory and mirrors each change to a JSON file
 * encrypted with DPAPI, which the constructor reads back. Open, Lock, Unlock and Close build the
 * next state and pass it to Replace. Replace sets the field and writes or deletes the file under
 * one lock, then raises StateChanged. Disk, decryption and JSON errors are logged, never thrown. A
 * locked session is saved with its lock time, so it comes back locked after a restart.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services;

/// <summary>
/// Session de l'opérateur connecté : gardée en mémoire et enregistrée dans
/// <c>%LOCALAPPDATA%\SelvoMex\session.dat</c>, chiffrée pour l'utilisateur Windows (DPAPI), afin
/// qu'un redémarrage du poste la retrouve. Fermer la session efface le fichier.
/// </summary>
public sealed partial class SessionService : ISessionService
{
    /// <summary>
    /// Web defaults write camel-case property names and match them without regard to case on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The lock is taken only in Replace, so two state changes cannot interleave their file writes.
    /// The read-only properties read _state without it.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();
    private readonly string _filePath;
    private readonly ILogger<SessionService> _logger;
    private SessionState? _state;

    public SessionService(ILogger<SessionService> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelvoMex",
            "session.dat");
        _state = Restore();
    }

    /// <inheritdoc />
    public event EventHandler? StateChanged;

    /// <inheritdoc />
    public bool IsAuthenticated => _state is not null;

    /// <inheritdoc />
    public bool IsLocked => _state?.LockedAtLocal is not null;

    /// <inheritdoc />
    public string? Token => _state?.Token;

    /// <inheritdoc />
    public LoggedInUserDto? CurrentUser => _state?.User;

    /// <inheritdoc />
    public DateTime? LoginAtLocal => _state?.LoginAtLocal;

    /// <inheritdoc />
    public DateTime? LockedAtLocal => _state?.LockedAtLocal;

    /// <inheritdoc />
    public AccessLevel GetAccessLevel(string moduleCode)
    {
        var permissions = _state?.Permissions;
        // No session, a null or empty module code, or no matching permission all give None. Codes
        // match ignoring case, and when a module appears twice the first entry wins.
        if (permissions is null || string.IsNullOrEmpty(moduleCode))
        {
            return AccessLevel.None;
        }

        return permissions.FirstOrDefault(p => string.Equals(p.Module, moduleCode, StringComparison.OrdinalIgnoreCase))
            ?.AccessLevel ?? AccessLevel.None;
    }

    /// <inheritdoc />
    public void Open(LoginResultDto login)
    {
        ArgumentNullException.ThrowIfNull(login);
        // A new session starts unlocked and is stamped with local time. Any earlier session is
        // replaced and its file overwritten.
        Replace(new SessionState(login.Token, login.User, login.Permissions, DateTime.Now, null));
        LogOpened(login.User.Id);
    }

    /// <inheritdoc />
    public void Lock()
    {
        var current = _state;
        // Locking twice does nothing, so the lock time stays that of the first lock and no second
        // event is raised.
        if (current is null || current.LockedAtLocal is not null)
        {
            return;
        }
        Replace(current with { LockedAtLocal = DateTime.Now });
        LogLocked(current.User.Id);
    }

    /// <inheritdoc />
    public void Unlock(LoginResultDto login)
    {
        ArgumentNullException.ThrowIfNull(login);
        var current = _state;
        // This also throws when there is no session at all. Only the user ids are compared, not
        // the tokens.
        if (current is null || current.User.Id != login.User.Id)
        {
            throw new InvalidOperationException("Only the locked session's own operator can unlock it.");
        }
        // Le nouveau jeton remplace l'ancien ; l'heure de connexion est conservee.
        Replace(current with { Token = login.Token, User = login.User, Permissions = login.Permissions, LockedAtLocal = null });
        LogUnlocked(login.User.Id);
    }

    /// <inheritdoc />
    public void Close()
    {
        if (_state is null)
        {
            return;
        }
        Replace(null);
        LogClosed();
    }

    private void Replace(SessionState? state)
    {
        using (_gate.EnterScope())
        {
            _state = state;
            Persist(state);
        }
        // The event is raised after the lock is released, so handlers run without holding the
        // gate. It fires even when the disk write failed, because Persist catches those errors.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Persist(SessionState? state)
    {
        try
        {
            if (state is null)
            {
                // File.Delete does not throw when the file is already absent, so closing still
                // completes after an earlier failed save.
                File.Delete(_filePath);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var clear = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
            // Writing a side file and then moving it over session.dat means an interrupted write
            // leaves the previous file whole, not a truncated one.
            var staging = _filePath + ".part";
            // CurrentUser scope ties decryption to this Windows account, so another account
            // reading the file gets a CryptographicException in Restore.
            File.WriteAllBytes(staging, ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser));
            File.Move(staging, _filePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // La session reste valable en memoire ; seule la reprise apres redemarrage est perdue.
            LogPersistFailed(ex);
        }
    }

    private SessionState? Restore()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            var clear = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SessionState>(clear, JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // An unreadable, foreign-account or malformed file gives no session, so the operator
            // must sign in again. The file stays in place until the next Replace overwrites or
            // deletes it.
            LogRestoreFailed(ex);
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Session ouverte (utilisateur {UserId})")]
    private partial void LogOpened(int userId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session verrouillee (utilisateur {UserId})")]
    private partial void LogLocked(int userId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session deverrouillee (utilisateur {UserId})")]
    private partial void LogUnlocked(int userId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session fermee")]
    private partial void LogClosed();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Session non enregistree sur le disque")]
    private partial void LogPersistFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Session enregistree illisible : connexion requise")]
    private partial void LogRestoreFailed(Exception exception);
}
