using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Lock;
using SelvoMex.App.ViewModels.Reminders;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Shell;

/// <summary>
/// Fenêtre principale : l'opérateur connecté, l'état de la licence (bandeau d'alerte, accès à
/// l'écran Licence), l'écran de verrouillage qui recouvre le shell quand la session se verrouille,
/// le bandeau d'appel et le centre de notifications. La déconnexion ramène à l'écran de connexion.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase,
    IRecipient<LicenseStateChangedMessage>,
    IRecipient<LanguageChangedMessage>,
    IDisposable
{
    private readonly ISessionService _session;
    private readonly ISystemApiClient _system;
    private readonly IAuthApiClient _auth;
    private readonly IAppNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly IMessenger _messenger;
    private readonly ILogger<ShellViewModel> _logger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenseStateText), nameof(IsLicenseWarningVisible), nameof(IsReadOnlyLicense))]
    private LicenseState? licenseState;

    /// <summary>Jours restants de la licence ou de l'essai, quand elle en a.</summary>
    [ObservableProperty] private int? licenseDaysRemaining;

    [ObservableProperty] private bool isLocked;

    public ShellViewModel(
        ISessionService session,
        ISystemApiClient system,
        IAuthApiClient auth,
        IAppNavigationService navigation,
        LocalizationService localization,
        LockViewModel lockScreen,
        CallBannerViewModel callBanner,
        NotificationCenterViewModel notifications,
        IMessenger messenger,
        ILogger<ShellViewModel> logger)
    {
        _session = session;
        _system = system;
        _auth = auth;
        _navigation = navigation;
        _localization = localization;
        Lock = lockScreen;
        CallBanner = callBanner;
        Notifications = notifications;
        _messenger = messenger;
        _logger = logger;

        IsLocked = session.IsLocked;
        session.StateChanged += OnSessionStateChanged;
        messenger.Register<LicenseStateChangedMessage>(this);
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>Écran de verrouillage affiché par-dessus le shell.</summary>
    public LockViewModel Lock { get; }

    /// <summary>Bandeau du patient appelé.</summary>
    public CallBannerViewModel CallBanner { get; }

    /// <summary>Centre de notifications (rappels échus).</summary>
    public NotificationCenterViewModel Notifications { get; }

    /// <summary>Nom de l'opérateur connecté.</summary>
    public string UserFullName => _session.CurrentUser?.FullName ?? string.Empty;

    /// <summary>Rôle de l'opérateur, dans la langue de l'interface.</summary>
    public string UserRoleText => _session.CurrentUser is { } user
        ? _localization.GetEnumLabel($"UserRole_{user.Role}")
        : string.Empty;

    /// <summary>Version de l'application.</summary>
    public string VersionText => AppVersion.Current;

    /// <summary>Libellé de l'état de la licence ; vide tant qu'il n'est pas connu.</summary>
    public string LicenseStateText => LicenseState is { } state
        ? _localization.GetEnumLabel($"LicenseState_{state}")
        : string.Empty;

    /// <summary>Vrai quand la licence demande l'attention (échéance proche, essai, fin, refus).</summary>
    public bool IsLicenseWarningVisible => LicenseState is { } state
        && state is not (Domain.Enums.LicenseState.Active or Domain.Enums.LicenseState.DevelopmentBypass);

    /// <summary>Vrai quand la licence ne permet plus que la consultation.</summary>
    public bool IsReadOnlyLicense => LicenseState is Domain.Enums.LicenseState.Expired
        or Domain.Enums.LicenseState.TrialExpired or Domain.Enums.LicenseState.FreeTierExpired
        or Domain.Enums.LicenseState.Revoked or Domain.Enums.LicenseState.Suspended
        or Domain.Enums.LicenseState.Disabled or Domain.Enums.LicenseState.Invalid;

    /// <summary>Relit l'état de la licence sur le serveur ; un échec laisse l'état précédent.</summary>
    public async Task RefreshLicenseAsync()
    {
        try
        {
            Apply(await _system.GetLicenseAsync().ConfigureAwait(true));
        }
        catch (ApiException exception)
        {
            LogLicenseUnavailable(exception.ErrorCode);
        }
    }

    public void Receive(LicenseStateChangedMessage message)
    {
        LicenseState = message.State;
        _ = RefreshLicenseAsync();
    }

    public void Receive(LanguageChangedMessage message)
    {
        OnPropertyChanged(nameof(UserRoleText));
        OnPropertyChanged(nameof(LicenseStateText));
    }

    public void Dispose()
    {
        _session.StateChanged -= OnSessionStateChanged;
        _messenger.UnregisterAll(this);
    }

    /// <summary>Ouvre l'écran de la licence (Paramètres).</summary>
    [RelayCommand]
    private void OpenLicense() => _messenger.Send(new ShowLicenseScreenMessage());

    /// <summary>Verrouille la session : l'écran de verrouillage recouvre le shell.</summary>
    [RelayCommand]
    private void LockSession() => _session.Lock();

    /// <summary>Ouvre l'affichage des tickets sur l'écran secondaire.</summary>
    [RelayCommand]
    private void ShowTicketDisplay() => _navigation.ShowTicketDisplay();

    /// <summary>Déconnecte l'opérateur (révocation serveur au mieux) et revient à la connexion.</summary>
    [RelayCommand]
    private async Task SignOutAsync()
    {
        try
        {
            await _auth.LogoutAsync().ConfigureAwait(true);
        }
        catch (ApiException exception)
        {
            // La session locale est fermee quoi qu'il arrive.
            LogLogoutFailed(exception.ErrorCode);
        }

        _session.Close();
        _navigation.ShowLogin();
    }

    private void Apply(LicenseStatusDto status)
    {
        LicenseDaysRemaining = status.DaysRemaining;
        LicenseState = status.State;
    }

    // Les changements de session peuvent venir d'un autre fil (minuterie d'inactivite) : traites sur le fil UI.
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.InvokeAsync(() => OnSessionStateChanged(sender, e));
            return;
        }

        if (!_session.IsAuthenticated)
        {
            IsLocked = false;
            return;
        }

        if (_session.IsLocked && !IsLocked)
        {
            Lock.Refresh();
        }
        IsLocked = _session.IsLocked;
        OnPropertyChanged(nameof(UserFullName));
        OnPropertyChanged(nameof(UserRoleText));
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Etat de la licence indisponible ({ErrorCode})")]
    private partial void LogLicenseUnavailable(string errorCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Deconnexion refusee par le serveur ({ErrorCode})")]
    private partial void LogLogoutFailed(string errorCode);
}
