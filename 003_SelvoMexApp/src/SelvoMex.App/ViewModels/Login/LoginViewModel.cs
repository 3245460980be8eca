/*
 * Drives the login screen before authentication. A server check sets a health flag and then
 * reloads the demo account list. Sign-in sends the credentials with the workstation identity,
 * opens the session and applies the user's language and theme, then either shows the shell or
 * opens a forced password-change dialog. That dialog either validates and submits a new password
 * or logs out and closes the session. Error texts are built at read time from stored keys, so a
 * language change only needs to re-raise the localized properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Login;

public partial class LoginViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IAuthApiClient _auth;
    private readonly ISystemApiClient _system;
    private readonly ISessionService _session;
    private readonly IAppNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ThemeService _theme;
    private readonly WorkstationContext _workstation;
    private readonly DevToolsContext _devTools;
    private readonly ILogger<LoginViewModel> _logger;
    /// <summary>
    /// Retry delay from the last failed sign-in; while set, ErrorMessage uses the formatted message
    /// with this value. It is reset at the start of each attempt.
    /// </summary>
    private int? _retryAfterSeconds;

    /// <summary>
    /// Each change re-evaluates CanSignIn, so the sign-in command enables or disables as the field
    /// is edited.
    /// </summary>
    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string username = string.Empty;

    [ObservablePropertyAttribute]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string password = string.Empty;

    /// <summary>
    /// Null means a check is running or has not run yet; ServerStatusText maps null, true and false
    /// to three distinct strings.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ServerStatusText))]
    [ObservablePropertyAttribute]
    private bool? isServerHealthy;
    [ObservablePropertyAttribute]
    private bool isChangePasswordDialogOpen;
    [ObservablePropertyAttribute]
    private string currentPassword = string.Empty;
    [ObservablePropertyAttribute]
    private string newPassword = string.Empty;
    [ObservablePropertyAttribute]
    private string confirmNewPassword = string.Empty;
    /// <summary>
    /// Stores a key rather than text so the message can be re-localized; each change also raises
    /// ChangePasswordErrorMessage.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ChangePasswordErrorMessage))]
    [ObservablePropertyAttribute]
    private string? changePasswordErrorKey;
    [ObservablePropertyAttribute]
    private bool isDemoAccessAvailable;

    public ObservableCollection<DemoAccountDto> DemoAccounts { get; } = [];

    public LoginViewModel(IAuthApiClient auth, ISystemApiClient system, ISessionService session,
        IAppNavigationService navigation, LocalizationService localization, ThemeService theme,
        WorkstationContext workstation, DevToolsContext devTools, IMessenger messenger,
        ILogger<LoginViewModel> logger)
    {
        _auth = auth; _system = system; _session = session; _navigation = navigation;
        _localization = localization; _theme = theme; _workstation = workstation; _devTools = devTools;
        _logger = logger;
        // Registration makes Receive run on every LanguageChangedMessage.
        messenger.Register(this);
    }

    /// <summary>
    /// Example: a failed login carrying a retry delay of 30 yields the formatted message for
    /// ErrorKey with 30; without a delay the plain message is used.
    /// </summary>
    public string? ErrorMessage => ErrorKey is null ? null
        : _retryAfterSeconds is { } seconds
            ? _localization.GetFormattedErrorMessage(ErrorKey, seconds)
            : _localization.GetErrorMessage(ErrorKey);

    public string? ChangePasswordErrorMessage => ChangePasswordErrorKey is null
        ? null
        : _localization.GetErrorMessage(ChangePasswordErrorKey);

    public string VersionText => _localization.GetFormattedString("Auth_Login_Version", AppVersion.Current);
    public bool IsAutoFillAvailable => _devTools.IsAutoFillAvailable;
    public string AutoFillText => _localization.GetFormattedString("Auth_Login_AutoFill", _devTools.AutoFillUsername);

    // Statut du serveur (rempli par CheckServerCommand) —
    // permet de distinguer « base de données indisponible » d'« identifiants invalides »
    public string ServerStatusText => IsServerHealthy is null
        ? _localization.GetString("Auth_Login_CheckingServer")
        : IsServerHealthy.Value
            ? _localization.GetString("Auth_Login_ServerOk")
            : _localization.GetString("Auth_Login_ServerUnavailable");

    /// <summary>
    /// These are computed getters, so bindings only re-read them in the new language when these
    /// notifications are raised.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(ChangePasswordErrorMessage));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(ServerStatusText));
        OnPropertyChanged(nameof(AutoFillText));
    }

    /// <summary>
    /// ErrorKey is declared in the base class; this hook forwards its changes to ErrorMessage.
    /// </summary>
    protected override void OnErrorKeyUpdated() => OnPropertyChanged(nameof(ErrorMessage));

    [RelayCommand]
    private async Task CheckServerAsync()
    {
        try
        {
            // Reset first so the status reads "checking" while the request is pending.
            IsServerHealthy = null;
            var health = await _system.GetHealthAsync();
            IsServerHealthy = health.DatabaseConnected;
        }
        catch (ApiException ex)
        {
            // Indicateur indisponible : le code n'est pas remonté à l'opérateur
            IsServerHealthy = false;
            LogHealthCheckFailed(ex.StatusCode);
        }

        // Runs after both a successful check and a caught ApiException, so demo accounts are
        // refreshed even when the database is reported down.
        await LoadDemoAccessAsync();
    }

    private async Task LoadDemoAccessAsync()
    {
        try
        {
            var access = await _system.GetDemoAccessAsync();
            // Cleared before refilling so repeated server checks do not duplicate entries.
            DemoAccounts.Clear();
            foreach (var account in access.Accounts)
                DemoAccounts.Add(account);
            // Needs both the server's flag and at least one account; Available true with an empty
            // list still hides demo access.
            IsDemoAccessAvailable = access.Available && DemoAccounts.Count > 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A throw from GetDemoAccessAsync happens before Clear, so the previous list stays but
            // this flag hides it.
            IsDemoAccessAvailable = false;
        }
    }

    [RelayCommand]
    private void UseDemoAccount(DemoAccountDto? account)
    {
        // A null command parameter is ignored.
        if (account is null)
            return;

        Username = account.Username;
        Password = account.Password;
        // Drops the previous error so it is not shown against freshly filled credentials.
        ErrorKey = null;
    }

    // Mode développement : pré-remplit le formulaire avec les identifiants de test (sans soumettre)
    [RelayCommand]
    private void AutoFillCredentials()
    {
        Username = _devTools.AutoFillUsername;
        Password = _devTools.AutoFillPassword;
        ErrorKey = null;
    }

    // Bilinguisme avant authentification
    [RelayCommand]
    private void SetLanguage(string? languageTag)
    {
        // Only "ar", in any casing, selects Arabic; null or any other tag selects French.
        _localization.SetLanguage(string.Equals(languageTag, "ar", StringComparison.OrdinalIgnoreCase)
            ? Language.Ar : Language.Fr);
    }

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        try
        {
            IsBusy = true;
            // Both are reset so the message from a previous failure does not persist during the
            // new attempt.
            _retryAfterSeconds = null;
            ErrorKey = null;
            // The username is trimmed but the password is sent exactly as typed.
            var result = await _auth.LoginAsync(new LoginRequest(Username.Trim(), Password, _workstation.Id, _workstation.Role));
            // The session is open before the forced-change check, so it stays open while the
            // dialog is shown until confirmation or cancellation.
            _session.Open(result);
            _localization.SetLanguage(result.User.PreferredLanguage);
            _theme.SetTheme(result.User.PreferredTheme);
            // Clearing the password also disables the sign-in command until a password is entered
            // again.
            Password = string.Empty;

            // Obligation de changement : le shell n'est ouvert qu'après le nouveau mot de passe
            if (result.User.ForcePasswordChange)
            {
                IsChangePasswordDialogOpen = true;
                return;
            }
            _navigation.ShowShell();
        }
        catch (ApiException ex)
        {
            // Assigned before ErrorKey because setting ErrorKey raises ErrorMessage, which reads
            // this field.
            _retryAfterSeconds = ex.RetryAfterSeconds;
            ErrorKey = ex.ErrorCode;
            LogSignInFailed(ex.StatusCode);
        }
        finally
        {
            // Runs on success, on failure and on the early return for a forced change.
            IsBusy = false;
        }
    }

    /// <summary>
    /// A username of only whitespace counts as empty, matching the trim at submit; the password is
    /// not trimmed.
    /// </summary>
    private bool CanSignIn() => Username.Trim().Length > 0 && Password.Length > 0;

    [RelayCommand]
    private async Task ConfirmChangePasswordAsync()
    {
        // Garde-fous locaux
        if (!string.Equals(NewPassword, ConfirmNewPassword, StringComparison.Ordinal))
        {
            // The mismatch is checked before the policy and compared ordinally, so a case
            // difference counts as a mismatch.
            ChangePasswordErrorKey = "ERR_M16_05";
            return;
        }
        if (!IsPasswordPolicySatisfied(NewPassword))
        {
            ChangePasswordErrorKey = "ERR_M16_04";
            return;
        }

        try
        {
            IsBusy = true;
            ChangePasswordErrorKey = null;
            // Local checks have passed here, but the server may still reject the change; its error
            // code then lands in ChangePasswordErrorKey.
            await _auth.ChangePasswordAsync(new ChangePasswordRequest(CurrentPassword, NewPassword, ConfirmNewPassword));
            ClearChangePasswordFields();
            IsChangePasswordDialogOpen = false;
            _navigation.ShowShell();
        }
        catch (ApiException ex)
        {
            ChangePasswordErrorKey = ex.ErrorCode;
            LogChangePasswordFailed(ex.StatusCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelChangePasswordAsync()
    {
        try
        {
            // A failed logout is only logged; the local session is closed and the dialog dismissed
            // regardless.
            await _auth.LogoutAsync();
        }
        catch (ApiException ex)
        {
            LogLogoutFailed(ex.StatusCode);
        }
        _session.Close();
        ClearChangePasswordFields();
        IsChangePasswordDialogOpen = false;
    }

    private void ClearChangePasswordFields()
    {
        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmNewPassword = string.Empty;
        ChangePasswordErrorKey = null;
    }

    /// <summary>
    /// Example: "abcdefg1" passes with eight characters, letters and a digit; "abcdefgh" fails for
    /// lacking a digit; "abc12" fails on length. char.IsLetter accepts any Unicode letter.
    /// </summary>
    private static bool IsPasswordPolicySatisfied(string candidate)
        => candidate.Length >= 8
           && candidate.Any(char.IsLetter)
           && candidate.Any(char.IsDigit);

    /// <summary>
    /// Source-generated logging methods; each one records only the HTTP status code, never the
    /// credentials.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Connexion refusee ({StatusCode})")]
    private partial void LogSignInFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Changement de mot de passe refuse ({StatusCode})")]
    private partial void LogChangePasswordFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Health check du serveur en echec ({StatusCode})")]
    private partial void LogHealthCheckFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Deconnexion en echec ({StatusCode})")]
    private partial void LogLogoutFailed(int statusCode);
}
