using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services;

/// <summary>
/// Reporte sur le compte de l'opérateur (<c>PUT /api/me/preferences</c>, FS-15) chaque changement de
/// langue ou de thème fait sur le poste, afin qu'il les retrouve à sa prochaine connexion.
/// Les valeurs que la connexion vient d'appliquer depuis le compte ne sont pas renvoyées.
/// </summary>
public sealed partial class UserPreferenceSync : IHostedService, IRecipient<LanguageChangedMessage>
{
    private readonly ISessionService _session;
    private readonly ISettingsApiClient _settings;
    private readonly LocalizationService _localization;
    private readonly ThemeService _theme;
    private readonly IMessenger _messenger;
    private readonly ILogger<UserPreferenceSync> _logger;
    private (Language Language, Theme Theme)? _synced;

    public UserPreferenceSync(
        ISessionService session,
        ISettingsApiClient settings,
        LocalizationService localization,
        ThemeService theme,
        IMessenger messenger,
        ILogger<UserPreferenceSync> logger)
    {
        _session = session;
        _settings = settings;
        _localization = localization;
        _theme = theme;
        _messenger = messenger;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _messenger.Register<LanguageChangedMessage>(this);
        _theme.ThemeChanged += OnThemeChanged;
        _session.StateChanged += OnSessionStateChanged;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _session.StateChanged -= OnSessionStateChanged;
        _theme.ThemeChanged -= OnThemeChanged;
        _messenger.Unregister<LanguageChangedMessage>(this);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Receive(LanguageChangedMessage message) => _ = SyncAsync();

    private void OnThemeChanged(object? sender, Theme theme) => _ = SyncAsync();

    // A l'ouverture, les preferences du compte sont la reference : rien a renvoyer tant qu'elles ne changent pas.
    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        _synced = _session.CurrentUser is { } user ? (user.PreferredLanguage, user.PreferredTheme) : null;
    }

    private async Task SyncAsync()
    {
        // Laisse finir l'appelant : la connexion applique langue puis theme du compte d'un seul tenant.
        await Task.Yield();
        if (!_session.IsAuthenticated || _session.IsLocked)
        {
            return;
        }

        var wanted = (_localization.CurrentLanguage, _theme.CurrentTheme);
        if (_synced == wanted)
        {
            return;
        }

        try
        {
            var saved = await _settings.SavePreferencesAsync(new SaveUserPreferencesRequest(wanted.CurrentLanguage, wanted.CurrentTheme))
                .ConfigureAwait(false);
            _synced = (saved.PreferredLanguage, saved.PreferredTheme);
            LogSynced(saved.PreferredLanguage, saved.PreferredTheme);
        }
        catch (ApiException ex)
        {
            // Le choix reste applique localement ; il sera renvoye au prochain changement.
            LogSyncFailed(ex.ErrorCode);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Preferences du compte synchronisees ({Language}, {Theme})")]
    private partial void LogSynced(Language language, Theme theme);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Preferences du compte non synchronisees ({ErrorCode})")]
    private partial void LogSyncFailed(string errorCode);
}
