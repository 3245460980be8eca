/*
 * Backs the lock screen by reading the locked user's identity from the session service and
 * collecting a password. The unlock command calls the login API again with the current username,
 * the typed password and this workstation's id and role, and only a successful result is handed to
 * the session's Unlock. Failures become an error key, plus an optional wait in seconds, from which
 * the localized ErrorMessage is built. Switching user tries a server logout, then always closes
 * the session locally and shows the login screen. Refresh is meant to run each time the screen is
 * shown, and a language change message re-raises the localized texts.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Auth;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Lock;

/// <summary>
/// ViewModel de l'ecran de deverrouillage (M16, §8) : identite du poste logue
/// + mot de passe. Deverrouiller rappelle login(u, p, id_poste) et ne restaure
/// l'etat que sur le MEME utilisateur ; basculer d'utilisateur detruit l'etat
/// programmatiquement en tuant le jeton (revocation serveur best-effort).
/// </summary>
public partial class LockViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IAuthApiClient _auth;
    private readonly ISessionService _session;
    private readonly IAppNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly WorkstationContext _workstation;
    private readonly ILogger<LockViewModel> _logger;

    /// <summary>
    /// Wait in seconds from the last failed unlock; when set, ErrorMessage uses the formatted
    /// variant of the error text with this number inserted.
    /// </summary>
    private int? _retryAfterSeconds;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    private string password = string.Empty;

    public LockViewModel(
        IAuthApiClient auth,
        ISessionService session,
        IAppNavigationService navigation,
        LocalizationService localization,
        WorkstationContext workstation,
        IMessenger messenger,
        ILogger<LockViewModel> logger)
    {
        _auth = auth;
        _session = session;
        _navigation = navigation;
        _localization = localization;
        _workstation = workstation;
        _logger = logger;

        // Registration is what routes LanguageChangedMessage to Receive below.
        messenger.Register(this);
    }

    public string FullName => _session.CurrentUser?.FullName ?? string.Empty;

    public string RoleLabel => _session.CurrentUser is { } user
        ? _localization.GetEnumLabel($"UserRole_{user.Role}")
        : string.Empty;

    public string Initials => ComputeInitials(FullName);

    /// <summary>
    /// Fixed 24-hour "HH:mm" with invariant culture, e.g. 14:05, whatever the display language.
    /// </summary>
    public string LockedAtText => _session.LockedAtLocal is { } lockedAt
        ? _localization.GetFormattedString(
            "Auth_Lock_LockedAt",
            lockedAt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
        : string.Empty;

    public string? ErrorMessage => ErrorKey is null
        ? null
        : _retryAfterSeconds is int seconds
            ? _localization.GetFormattedErrorMessage(ErrorKey, seconds)
            : _localization.GetErrorMessage(ErrorKey);

    /// <summary>Prepare l'ecran au (re)verrouillage sur un utilisateur connu.</summary>
    public void Refresh()
    {
        Password = string.Empty;
        ErrorKey = null;
        _retryAfterSeconds = null;

        // These properties read the session directly and have no backing field, so they only
        // refresh in the view when raised by hand here.
        OnPropertyChanged(nameof(FullName));
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(LockedAtText));
    }

    public void Receive(LanguageChangedMessage message)
    {
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(LockedAtText));
        OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <summary>
    /// ErrorMessage is derived from ErrorKey and _retryAfterSeconds, so it must be re-raised
    /// whenever the key changes.
    /// </summary>
    protected override void OnErrorKeyUpdated() => OnPropertyChanged(nameof(ErrorMessage));

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private async Task UnlockAsync()
    {
        var current = _session.CurrentUser;
        // Without a current user there is no username to send, so the command does nothing and
        // sets no error.
        if (current is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            _retryAfterSeconds = null;
            ErrorKey = null;

            var result = await _auth.LoginAsync(
                new LoginRequest(current.Username, Password, _workstation.Id, _workstation.Role));

            // Password is cleared only on success; after a refusal it stays, so the user can retry
            // without retyping.
            _session.Unlock(result);
            Password = string.Empty;
        }
        catch (ApiException ex)
        {
            // Temporisation et reseau apres un seul essai (§11) : message explicite,
            // relance manuelle. Tout autre echec = mot de passe refuse.
            _retryAfterSeconds = ex.RetryAfterSeconds;
            // _retryAfterSeconds is assigned before ErrorKey, so the ErrorMessage notification
            // raised by the key change already sees the wait. Example: ERR_NET_01 is shown as is,
            // while any other code is shown as ERR_M16_06.
            ErrorKey = ex.ErrorCode is "ERR_M16_03" or "ERR_NET_01"
                ? ex.ErrorCode
                : "ERR_M16_06";

            LogUnlockFailed(ex.StatusCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Re-evaluated on every Password change, so an empty field keeps the unlock command disabled.
    /// </summary>
    private bool CanUnlock() => Password.Length > 0;

    [RelayCommand]
    private async Task SwitchUserAsync()
    {
        try
        {
            // Only ApiException is caught; any other exception would skip the local close below.
            await _auth.LogoutAsync();
        }
        catch (ApiException ex)
        {
            // Deconnexion en local quoi qu'il arrive (specifications §8.5) :
            // l'etat est detruit meme si la revocation serveur echoue.
            LogLogoutFailed(ex.StatusCode);
        }

        _session.Close();
        _navigation.ShowLogin();
    }

    // P.ex. "Jean Marc Dupont" -> "JD" (premier et dernier mot).
    private static string ComputeInitials(string fullName)
    {
        // Removing empty and trimmed entries guarantees that each word has a first character, e.g.
        // "  anne " gives one word and "A", while an empty name gives "".
        var words = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length switch
        {
            0 => string.Empty,
            1 => char.ToUpperInvariant(words[0][0]).ToString(),
            _ => string.Concat(char.ToUpperInvariant(words[0][0]), char.ToUpperInvariant(words[^1][0])),
        };
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Deverrouillage refuse ({StatusCode})")]
    private partial void LogUnlockFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Deconnexion en echec ({StatusCode})")]
    private partial void LogLogoutFailed(int statusCode);
}
