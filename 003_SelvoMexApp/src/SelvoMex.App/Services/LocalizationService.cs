using System.Globalization;
using System.Resources;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using WPFLocalizeExtension.Engine;

namespace SelvoMex.App.Services;

/// <summary>
/// Applique la langue d'interface a l'ensemble du thread UI (.NET et WPF) et choisit le jeu de
/// ressources a consulter. Emet <see cref="LanguageChangedMessage"/> a chaque changement pour que
/// les ViewModels reechargent leurs libelles localises.
/// </summary>
public sealed partial class LocalizationService
{
    /// <summary>
    /// Each lookup below returns the key itself when a resource is missing, so a missing
    /// translation shows the key instead of null.
    /// </summary>
    private readonly ResourceManager _stringsManager = new("SelvoMex.App.Resources.Strings", typeof(LocalizationService).Assembly);
    private readonly ResourceManager _errorsManager = new("SelvoMex.App.Resources.Errors", typeof(LocalizationService).Assembly);
    private readonly ResourceManager _enumsManager = new("SelvoMex.App.Resources.Enums", typeof(LocalizationService).Assembly);

    private readonly UiSettingsStore _settings;
    private readonly IMessenger _messenger;
    private readonly ILogger<LocalizationService> _logger;
    /// <summary>
    /// Null until Apply runs; until then lookups use the thread's UI culture.
    /// </summary>
    private CultureInfo? _appliedCulture;

    public LocalizationService(UiSettingsStore settings, IMessenger messenger, ILogger<LocalizationService> logger)
    {
        _settings = settings;
        _messenger = messenger;
        _logger = logger;
    }

    /// <summary>Langue actuellement appliquee a l'interface.</summary>
    public Language CurrentLanguage { get; private set; } = Language.Fr;

    /// <summary>Culture appliquee par ce service ; prevaut sur <see cref="CultureInfo.CurrentUICulture"/>
    /// dès lors qu'une langue a ete appliquee.</summary>
    private CultureInfo ResourceCulture => _appliedCulture ?? CultureInfo.CurrentUICulture;

    /// <summary>Applique la langue sauvegardee. Sans notification.</summary>
    public void Initialize()
    {
        Apply(_settings.Load().Language, persist: false, notify: false);
    }

    /// <summary>Change la langue et notifie tous les ViewModels ; persiste le choix.</summary>
    public void SetLanguage(Language language)
    {
        // Choosing the current language again does nothing: no save and no message.
        if (language == CurrentLanguage)
        {
            return;
        }
        Apply(language, persist: true, notify: true);
    }

    /// <summary>Aligne le sens d'ecriture (LTR/RTL) d'une fenetre sur la langue courante.</summary>
    public void ApplyFlowDirection(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Only Arabic is right-to-left; every other language is left-to-right.
        window.FlowDirection = CurrentLanguage == Language.Ar ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    /// <summary>Libelle de l'interface correspondant a une cle de ressource.</summary>
    public string GetString(string key) => _stringsManager.GetString(key, ResourceCulture) ?? key;

    /// <summary>Message d'erreur localise ; la cle elle-meme a defaut.</summary>
    public string GetErrorMessage(string errorKey) => _errorsManager.GetString(errorKey, ResourceCulture) ?? errorKey;

    /// <summary>Libelle localise d'une valeur d'enumeration.</summary>
    public string GetEnumLabel(string key) => _enumsManager.GetString(key, ResourceCulture) ?? key;

    /// <summary>
    /// The resource text is a composite format string; "{0} - {1}" with "09:00" and "09:30" gives
    /// "09:00 - 09:30". A placeholder with no matching argument throws FormatException.
    /// </summary>
    public string GetFormattedString(string key, params object[] args) =>
        string.Format(ResourceCulture, GetString(key), args);

    public string GetFormattedErrorMessage(string errorKey, params object[] args) =>
        string.Format(ResourceCulture, GetErrorMessage(errorKey), args);

    /// <summary>
    /// Message localise d'une erreur API : une erreur portant un argument utilise
    /// <see cref="GetFormattedErrorMessage"/> ; toute autre tombe sur le message seul.
    /// </summary>
    public string Describe(ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The error code is the resource key; a single argument fills placeholder {0}.
        return exception.ErrorArgument is { } argument
            ? GetFormattedErrorMessage(exception.ErrorCode, argument)
            : GetErrorMessage(exception.ErrorCode);
    }

    /// <summary>
    /// Réapplique la culture sur le fil UI, de façon asynchrone et sans propager le contexte
    /// d'exécution.
    /// </summary>
    private static void ReassertOnDispatcher(CultureInfo culture)
    {
        // Without a running WPF application there is no UI thread to update.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }
        // SuppressFlow keeps the caller's execution context from flowing into the queued callback.
        using (ExecutionContext.SuppressFlow())
        {
            // Send priority runs the callback ahead of other queued dispatcher work.
            dispatcher.BeginInvoke(new Action(() =>
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }), System.Windows.Threading.DispatcherPriority.Send);
        }
    }

    // Applique la culture au fil courant, aux fils futurs et au fil UI, puis a
    // WPFLocalizeExtension, afin que l'interface n'adopte jamais la culture du poste Windows.
    private void Apply(Language language, bool persist, bool notify)
    {
        // Any language other than Ar maps to fr-FR.
        var culture = language == Language.Ar ? CultureInfo.GetCultureInfo("ar-DZ") : CultureInfo.GetCultureInfo("fr-FR");
        // The default cultures cover threads started later; the current thread's cultures must be
        // set directly.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        _appliedCulture = culture;
        ReassertOnDispatcher(culture);

        // WPFLocalizeExtension also sets the thread culture and refreshes its bindings for the new
        // culture.
        LocalizeDictionary.Instance.SetCurrentThreadCulture = true;
        LocalizeDictionary.Instance.Culture = culture;

        // Must be set before ApplyFlowDirection, which reads CurrentLanguage.
        CurrentLanguage = language;

        if (Application.Current?.MainWindow is { } window)
        {
            ApplyFlowDirection(window);
        }

        if (persist)
        {
            // Reloading before saving keeps the other stored settings and changes only Language.
            var current = _settings.Load();
            _settings.Save(current with { Language = language });
        }

        if (notify)
        {
            // Sent last, so handlers that reload labels already see the new culture.
            _messenger.Send(new LanguageChangedMessage(language));
        }
        LogLanguageApplied(language);
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Langue appliquee : {Language}")]
    private partial void LogLanguageApplied(Language language);
}
