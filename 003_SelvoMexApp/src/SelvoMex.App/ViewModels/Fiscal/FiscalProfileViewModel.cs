using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Écran des paramètres fiscaux (audit V1 §G). Le super administrateur tient la
/// liste horodatée des versions du profil (identité, régime, TVA, CNAS) : chaque
/// enregistrement d'un profil différent de l'actif en ajoute une, jamais n'en remplace —
/// la facturation, l'export fiscal et le bilan retiennent la version en vigueur à leur date.
/// Ce ViewModel ne recalcule rien côté client (ADR-0006) : il lit la liste renvoyée
/// par l'API et n'envoie jamais celle-ci dans une requête. Les libellés des listes de choix
/// sont des clés traduites, pas des chaînes en Domain (règle i18n).
/// </summary>
public sealed partial class FiscalProfileViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>, INotifyDataErrorInfo
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<FiscalProfileViewModel> _logger;

    public FiscalProfileViewModel(
        IFiscalApiClient fiscal,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalProfileViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(messenger);

        _fiscal = fiscal;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;

        effectiveFrom = clock.Today;
        messenger.Register<FiscalProfileViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    /// <summary>Régimes fiscaux proposés à la sélection.</summary>
    public IReadOnlyList<FiscalChoice<TaxRegime>> Regimes { get; } =
    [
        new(TaxRegime.Ifu, "Fiscal_Regime_Ifu"),
        new(TaxRegime.SimplifiedReal, "Fiscal_Regime_SimplifiedReal"),
    ];

    /// <summary>Périodicité déclarative CNAS.</summary>
    public IReadOnlyList<FiscalChoice<CnasPeriodicity>> CnasPeriodicities { get; } =
    [
        new(CnasPeriodicity.Monthly, "Fiscal_Cnas_Monthly"),
        new(CnasPeriodicity.Quarterly, "Fiscal_Cnas_Quarterly"),
    ];

    /// <summary>Vrai si la session courante est administrateur (retour client, l'autorité est l'API).</summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.SuperAdmin;

    /// <summary>Miroir de <see cref="CanEdit"/>.</summary>
    public bool IsReadOnly => !CanEdit;

    /// <summary>La case TVA n'a de sens qu'au régime résultat (réel) — ADR-0040.</summary>
    public bool CanEditVat => CanEdit && SelectedRegime?.Value == TaxRegime.SimplifiedReal;

    /// <summary>Vrai si le régime sélectionné diffère de l'actif — avis de prise d'effet.</summary>
    public bool HasPendingRegimeChange => RegimeChangeNoticeText.Length > 0;

    /// <summary>Affiche ou masque la liste de l'historique.</summary>
    public bool HasVersions => Versions.Count > 0;

    // --- identité ---

    [ObservableProperty] private string businessName = string.Empty;
    [ObservableProperty] private string nif = string.Empty;
    [ObservableProperty] private string nis = string.Empty;
    [ObservableProperty] private string taxArticle = string.Empty;
    [ObservableProperty] private string taxOffice = string.Empty;

    // --- saisie horodatée ---

    [ObservableProperty]
    private DateOnly effectiveFrom;

    // --- régime et TVA ---

    [ObservableProperty]
    private FiscalChoice<TaxRegime>? selectedRegime;

    [ObservableProperty]
    private FiscalChoice<CnasPeriodicity>? selectedCnasPeriodicity;

    [ObservableProperty]
    private bool isVatLiable;

    // --- indicateurs déclaratifs ---

    [ObservableProperty]
    private string employeeCountText = "0";

    // --- historique ---

    /// <summary>Versions affichées, la version en vigueur portant l'IsActive.</summary>
    [ObservableProperty] private ObservableCollection<FiscalProfileVersionRow> versions = new();

    [ObservableProperty] private bool hasActiveProfile;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private string regimeText = string.Empty;
    [ObservableProperty] private string regimeChangeNoticeText = string.Empty;
    [ObservableProperty] private string activeRegimeText = string.Empty;

    // --- erreurs ---

    [ObservableProperty] private string? errorText;

    [ObservableProperty] private string readOnlyNoticeText = string.Empty;

    private TaxRegime _activeRegime = TaxRegime.Ifu;
    private FiscalProfileField _errorField = FiscalProfileField.None;
    private string[] _fieldErrors = [];

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        // Only one field carries an error at a time. The property name must equal the
        // FiscalProfileField member name exactly (ordinal, case-sensitive), or the binding never
        // sees the message.
        if (propertyName is not { Length: > 0 }
            || !string.Equals(propertyName, _errorField.ToString(), StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        return _fieldErrors;
    }

    public bool HasErrors => _fieldErrors.Length != 0;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        // Errors from the previous attempt are cleared before the call, so a new failure never
        // shows next to a stale one.
        ClearErrors();
        try
        {
            // Only ApiException is handled here; any other exception leaves this method after
            // IsBusy is reset.
            Apply(await _fiscal.GetProfileAsync());
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.GetErrorMessage(ErrorKeyOf(ex));
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Commande Enregistrer. Le profil sélectionné en lecture seule n'est pas
    /// modifiable. La version renvoyée alimente l'écran — aucun recalcul.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanEdit)
        {
            return; // Profil affiché en lecture seule : modification refusée (ADR-0049).
        }

        IsBusy = true;
        ClearErrors();
        try
        {
            Apply(await _fiscal.SaveProfileAsync(new SaveFiscalProfileRequest(
                BusinessName,
                Nif,
                Nis,
                TaxArticle,
                TaxOffice,
                EffectiveFrom,
                SelectedRegime?.Value,
                IsVatLiable,
                ParseEmployeeCount(EmployeeCountText),
                SelectedCnasPeriodicity?.Value)));
            LogProfileSaved();
        }
        catch (ApiException ex)
        {
            ApplyRefusal(ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// « Copier pour un ajout » : reporte l'identité d'une version dans le
    /// formulaire, à la date du jour, sans rien envoyer — chaque version reste son propre
    /// enregistrement horodaté.
    /// </summary>
    [RelayCommand]
    private void CopyFromVersion(FiscalProfileVersionRow? row)
    {
        if (row is null)
        {
            return;
        }

        BusinessName = row.BusinessName;
        Nif = row.Nif;
        // Optional identity fields come back as null and are bound as empty strings. Only identity
        // is copied; regime, VAT, CNAS and employee count keep their current form values.
        Nis = row.Nis ?? string.Empty;
        TaxArticle = row.TaxArticle ?? string.Empty;
        TaxOffice = row.TaxOffice ?? string.Empty;
        EffectiveFrom = _clock.Today;
        ClearErrors();
    }

    private void Apply(FiscalProfileListDto list)
    {
        var rows = new ObservableCollection<FiscalProfileVersionRow>();
        foreach (var version in list.Versions.Select(v => FiscalProfileVersionRow.From(_localization, v)))
        {
            rows.Add(version);
        }

        Versions = rows;
        // HasVersions is computed, so replacing the collection must notify it by hand.
        OnPropertyChanged(nameof(HasVersions));

        HasActiveProfile = list.Active is not null;
        if (list.Active is { } active)
        {
            BusinessName = active.BusinessName;
            Nif = active.Nif;
            Nis = active.Nis ?? string.Empty;
            TaxArticle = active.TaxArticle ?? string.Empty;
            TaxOffice = active.TaxOffice ?? string.Empty;
            // Select the regime before restoring IsVatLiable: the regime change handler clears VAT
            // for any regime but SimplifiedReal, so the server's value must be applied afterwards
            // or it could be lost.
            SelectRegime(active.Regime);
            SelectCnasPeriodicity(active.CnasPeriodicity);
            IsVatLiable = active.IsVatLiable;
            // Invariant culture matches ParseEmployeeCount, so the text round-trips on save in any
            // UI language.
            EmployeeCountText = active.EmployeeCount.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            SelectRegime(TaxRegime.Ifu);
            SelectCnasPeriodicity(CnasPeriodicity.Quarterly);
        }

        // Each load or save resets the date to today, so the next version never reuses the active
        // version's start date.
        EffectiveFrom = _clock.Today;
        ApplyTexts(list.Active);
    }

    private void ApplyTexts(FiscalProfileDto? active)
    {
        StatusText = active is null
            ? _localization.GetString("Fiscal_Profile_StatusNone")
            : _localization.GetFormattedString("Fiscal_Profile_StatusActive", FiscalText.FormatDate(active.EffectiveFrom));
        // With no active profile, Ifu counts as active. This matches the Ifu selection made in
        // Apply, so a form with no profile shows no regime-change notice.
        var effectiveRegime = active?.Regime ?? TaxRegime.Ifu;
        RegimeText = _localization.GetString(
            effectiveRegime == TaxRegime.SimplifiedReal ? "Fiscal_Regime_SimplifiedReal" : "Fiscal_Regime_Ifu");

        foreach (var regime in Regimes)
        {
            regime.ApplyLabel(_localization);
        }

        foreach (var cnas in CnasPeriodicities)
        {
            cnas.ApplyLabel(_localization);
        }

        // This must be set before UpdateRegimeNotice, which compares the selection against it.
        // Otherwise the notice would use the previous profile's regime.
        _activeRegime = effectiveRegime;
        ActiveRegimeText = _localization.GetFormattedString("Fiscal_Profile_ActiveRegime", RegimeText);
        UpdateRegimeNotice();
        // CanEdit is read from the session at this moment, so the notice updates on each load and
        // language change.
        ReadOnlyNoticeText = CanEdit ? string.Empty : _localization.GetString("Fiscal_Profile_ReadOnly");
    }

    private void SelectRegime(TaxRegime regime)
    {
        // Falls back to the first entry (Ifu), so this depends on the order of Regimes.
        SelectedRegime = Regimes.FirstOrDefault(r => r.Value == regime) ?? Regimes[0];
    }

    private void SelectCnasPeriodicity(CnasPeriodicity periodicity)
    {
        // Falls back to index 1 (Quarterly), so this depends on the order of CnasPeriodicities.
        SelectedCnasPeriodicity = CnasPeriodicities.FirstOrDefault(c => c.Value == periodicity) ?? CnasPeriodicities[1];
    }

    partial void OnSelectedRegimeChanged(FiscalChoice<TaxRegime>? value)
    {
        // La TVA ne s'applique qu'au régime résultat (réel) et jamais à l'IFU — ADR-0040.
        if (value?.Value != TaxRegime.SimplifiedReal)
        {
            // Leaving SimplifiedReal clears the VAT flag. Returning to it does not restore the
            // flag; the user must tick it again.
            IsVatLiable = false;
        }

        // CanEditVat is computed from the selection and needs its own notification.
        OnPropertyChanged(nameof(CanEditVat));
        UpdateRegimeNotice();
    }

    private void UpdateRegimeNotice()
    {
        RegimeChangeNoticeText = SelectedRegime is not null && SelectedRegime.Value != _activeRegime
            ? _localization.GetString("Fiscal_Profile_RegimeChangeNotice")
            : string.Empty;
        // HasPendingRegimeChange derives from this text and is not raised automatically.
        OnPropertyChanged(nameof(HasPendingRegimeChange));
    }

    /// <summary>Valeur entière invariante ; 0 pour un texte non numérique ou négatif.</summary>
    private static int ParseEmployeeCount(string? text)
    {
        // With Integer style and invariant culture, "12" gives 12 and "-3" gives 0. "1 200",
        // "abc", empty text and values past int.MaxValue all give 0.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
            ? Math.Max(0, count)
            : 0;
    }

    /// <summary>Applique un refus de l'API : lié au champ comme erreur de saisie si le serveur le pointe.</summary>
    private void ApplyRefusal(ApiException exception)
    {
        var key = ErrorKeyOf(exception);
        var field = ParseField(exception.Field);
        if (field is FiscalProfileField.None)
        {
            ErrorText = _localization.GetErrorMessage(key);
            return;
        }

        _errorField = field;
        _fieldErrors = [_localization.GetErrorMessage(key)];
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(field.ToString()));
    }

    private void ClearErrors()
    {
        // Raising ErrorsChanged with the cleared name makes the binding query GetErrors again and
        // get an empty list.
        ErrorText = null;
        if (_errorField is FiscalProfileField.None)
        {
            return;
        }

        var cleared = _errorField;
        _errorField = FiscalProfileField.None;
        _fieldErrors = [];
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(cleared.ToString()));
    }

    /// <summary>
    /// The match is case-sensitive. A field name the server sends that is unknown or null maps to
    /// None, and the refusal is then shown in ErrorText instead.
    /// </summary>
    private static FiscalProfileField ParseField(string? field) =>
        Enum.TryParse<FiscalProfileField>(field, ignoreCase: false, out var parsed) ? parsed : FiscalProfileField.None;

    /// <summary>
    /// The API code becomes a resource key, e.g. "ERR-FIS-02" becomes "ERR_FIS_02". A refusal with
    /// no code uses the generic ERR_SYS_01 key.
    /// </summary>
    private static string ErrorKeyOf(ApiException exception) =>
        exception.ErrorCode?.Replace('-', '_') ?? "ERR_SYS_01";

    public void Receive(LanguageChangedMessage message)
    {
        foreach (var version in Versions)
        {
            version.ApplyLabels(_localization);
        }

        // Labels are rebuilt from the active row already in memory, with no API call. If no row is
        // active, the texts fall back to Ifu as the active regime.
        ApplyTexts(Versions.FirstOrDefault(v => v.IsActive)?.Source);
    }

    [LoggerMessage(EventId = 5501, Level = LogLevel.Warning, Message = "Appel fiscal refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5502, Level = LogLevel.Information, Message = "Nouvelle version du profil fiscal enregistrée")]
    private partial void LogProfileSaved();
}
