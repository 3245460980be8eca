/*
 * Runs a pediatric dose calculator dialog for one prescription line. OpenAsync resets all state,
 * loads the medication's dose rules from the prescriptions API, builds the route and concentration
 * choices, and can prefill the weight. Each change to the route, the concentration or the weight
 * text passes through the generated change hooks into Recompute. Recompute checks the weight
 * against the selected rule, computes a per-dose range and prefills the chosen volume with the
 * range minimum. Insert formats the posology in the document language, raises PosologyInserted and
 * closes the dialog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Assistant de calcul de posologie pédiatrique de la ligne sélectionnée du formulaire ordonnance.
/// </summary>
public partial class DoseCalculatorViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>Clé i18n du poids hors des bornes de la règle de dose.</summary>
    private const string WeightInvalidKey = "ERR_M04_05";

    /// <summary>Clé i18n de la dose sélectionnée hors intervalle posologique servi.</summary>
    private const string DoseOutOfRangeKey = "ERR_M04_06";

    private readonly IPrescriptionsApiClient _prescriptions;
    private readonly LocalizationService _localization;
    private readonly ILogger<DoseCalculatorViewModel> _logger;

    // Règles de dose de la molécule de la ligne (API).
    private IReadOnlyList<DoseCalculatorRuleDto> _rules = [];
    /// <summary>
    /// Last computed per-dose range. It is null whenever there is no valid result, and then Insert
    /// and EvaluateSelectedDose do nothing.
    /// </summary>
    private PediatricDoseRange? _range;
    /// <summary>
    /// Weight that produced _range, passed out with the inserted posology; it is zero when there is
    /// no result.
    /// </summary>
    private decimal _weightKg;
    /// <summary>
    /// Language of the prescription document, used only for the inserted posology text; on-screen
    /// labels follow the UI language from _localization.
    /// </summary>
    private Language _documentLanguage = Language.Fr;
    /// <summary>
    /// Set while the code itself writes SelectedMlText, so the change hook skips its CanExecute
    /// refresh; the writer raises one refresh afterwards.
    /// </summary>
    private bool _isPrefillingSelectedDose;

    public DoseCalculatorViewModel(
        IPrescriptionsApiClient prescriptions,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<DoseCalculatorViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _prescriptions = prescriptions;
        _localization = localization;
        _logger = logger;
        // The handler receives the recipient as a parameter, so the lambda does not capture this.
        messenger.Register<DoseCalculatorViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    /// <summary>Posologie calculée, prête à insérer dans la ligne.</summary>
    public event EventHandler<DoseCalculationResult>? PosologyInserted;

    /// <summary>Libellés des voies d'administration de la molécule.</summary>
    public ObservableCollection<DoseRouteOption> Routes { get; } = [];

    /// <summary>Libellés de concentration de la voie retenue (RG-M04-010).</summary>
    public ObservableCollection<DoseConcentrationOption> Concentrations { get; } = [];

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string titleText = string.Empty;
    [ObservableProperty] private string populationText = string.Empty;
    /// <summary>
    /// HasRoutes is derived from Routes.Count, so it is also notified here and again explicitly
    /// after Routes is rebuilt.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRoutes))]
    private DoseRouteOption? selectedRoute;
    [ObservableProperty] private DoseConcentrationOption? selectedConcentration;
    [ObservableProperty] private string weightText = string.Empty;
    [ObservableProperty] private string interpretedWeightText = string.Empty;
    [ObservableProperty] private string selectedMlText = string.Empty;
    [ObservableProperty] private string selectedMgText = string.Empty;
    [ObservableProperty] private string mgPerDoseText = string.Empty;
    [ObservableProperty] private string mlPerDoseText = string.Empty;
    [ObservableProperty] private string frequencyText = string.Empty;
    [ObservableProperty] private string usualDoseText = string.Empty;
    [ObservableProperty] private string ruleNotesText = string.Empty;
    /// <summary>
    /// Insert's availability depends on HasResult, so each change re-queries CanInsert.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(InsertCommand))]
    private bool hasResult;
    [ObservableProperty] private bool hasNoRule;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private string? doseWarningText;

    // Les notes de règle (sources médicales) sont en français.
    public bool IsRuleNotesVisible =>
        RuleNotesText.Length > 0 && _localization.CurrentLanguage == Language.Fr;

    /// <summary>Sélecteur de voie seulement s'il y a un choix (RG-M04-010).</summary>
    public bool HasRoutes => Routes.Count > 1;

    /// <summary>
    /// Rebuilds ErrorText from ErrorKey. The weight error includes the selected rule's bounds, so
    /// it is formatted again whenever the language or the selection changes.
    /// </summary>
    protected override void OnErrorKeyUpdated()
    {
        ErrorText = ErrorKey is null ? null : FormatError(ErrorKey);
    }

    /// <summary>
    /// A closed dialog is ignored, because Close has already reset every option and text.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        if (!IsOpen)
        {
            return;
        }

        // Labels are rebuilt first, then the range texts are recomputed in the new language, and
        // ErrorText is rendered again from whatever ErrorKey Recompute left.
        ApplyOptionLabels();
        Recompute();
        OnErrorKeyUpdated();
    }

    /// <summary>
    /// Ouvre le calculateur pour une ligne de prescription ; le poids de consultation,
    /// s'il est fourni, pré-remplit le champ poids.
    /// </summary>
    public async Task OpenAsync(
        PrescriptionLineRow line,
        Language documentLanguage,
        decimal? weightKg = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Reset comes first so that the rules, selections and weight of a previously opened line
        // cannot carry over.
        Reset();
        _documentLanguage = documentLanguage;
        // The title names the INN when there is one and falls back to the line label.
        TitleText = _localization.GetFormattedString(
            "Prescriptions_Calculator_Title",
            string.IsNullOrWhiteSpace(line.Inn) ? line.Label : line.Inn);
        // The dialog opens before the rules are fetched, so it is visible while IsBusy is set.
        IsOpen = true;

        // Ligne libre (pas de molécule) : rien à calculer (RG-M04-009).
        if (line.MedicationId is not { } medicationId)
        {
            // A line without a medication id shows the "no rule" state and never calls the API.
            HasNoRule = true;
            return;
        }

        try
        {
            IsBusy = true;
            // The fetch cannot be cancelled. An ApiException leaves the dialog open with the API's
            // error code and no options, and HasNoRule stays false. Other exceptions propagate,
            // but finally still clears IsBusy.
            _rules = await _prescriptions.GetDoseRulesForMedicationAsync(
                medicationId, CancellationToken.None);
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Options are built before the weight is applied, so the Recompute triggered by WeightText
        // has a selected concentration to check against.
        BuildOptions(line.Strength);
        if (weightKg is { } weight)
        {
            // Setting WeightText runs Recompute through OnWeightTextChanged; for example 12.5
            // becomes the formatted weight text and is checked at once.
            WeightText = weight.FormatQuantityForDisplay();
        }
    }

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand(CanExecute = nameof(CanInsert))]
    private void Insert()
    {
        // Everything is derived again from the current selection and volume text instead of the
        // displayed strings; any missing piece makes the command a silent no-op.
        var concentration = SelectedConcentration;
        if (concentration is null || _range is null
            || !TryParseSelectedMl(out var mlPerDose)
            || PediatricDoseCalculator.MilligramsForVolume(mlPerDose, concentration.Rule.ConcentrationMgPerMl) is not { } mgPerDose)
        {
            return;
        }

        // The dose count and interval come from the computed range, and the milligrams come from
        // the typed volume and the rule's concentration.
        var posology = PrescriptionTextFormatter.FormatPosology(
            _documentLanguage,
            concentration.Label,
            mlPerDose,
            mgPerDose,
            _range.DosesPerDay,
            _range.HoursBetweenDoses);
        LogPosologyInserted(concentration.Rule.Id, _range.DosesPerDay);
        // The result carries the posology text and the weight used. Close runs afterwards and
        // zeroes _weightKg, but the value has already been copied into the result.
        PosologyInserted?.Invoke(this, new DoseCalculationResult(posology, _weightKg));
        Close();
    }

    /// <summary>
    /// Requires a valid range and a non-blank volume. A volume outside the range can still be
    /// inserted with its warning shown; an unparsable one stops inside Insert.
    /// </summary>
    private bool CanInsert() => HasResult && !string.IsNullOrWhiteSpace(SelectedMlText);

    partial void OnSelectedRouteChanged(DoseRouteOption? value)
    {
        // Rebuilding the concentrations may change SelectedConcentration and run its own
        // Recompute. Recompute also runs here so the result follows the route even when that
        // selection raises no change.
        BuildConcentrations();
        Recompute();
    }

    partial void OnSelectedConcentrationChanged(DoseConcentrationOption? value)
    {
        ApplyRuleTexts();
        Recompute();
    }

    partial void OnWeightTextChanged(string value)
    {
        Recompute();
    }

    partial void OnSelectedMlTextChanged(string value)
    {
        // Only a user edit refreshes Insert here; a programmatic prefill lets its caller refresh
        // once.
        if (!_isPrefillingSelectedDose)
        {
            InsertCommand.NotifyCanExecuteChanged();
        }

        EvaluateSelectedDose();
    }

    partial void OnRuleNotesTextChanged(string value)
    {
        // IsRuleNotesVisible depends on RuleNotesText, so the change is forwarded for bindings.
        OnPropertyChanged(nameof(IsRuleNotesVisible));
    }

    /// <summary>RG-M04-010 : voies distinctes + concentration normalisée (ou première) pré-sélectionnées.</summary>
    private void BuildOptions(string strength)
    {
        // With no rules, Routes stays empty and only the "no rule" state is shown.
        if (_rules.Count == 0)
        {
            HasNoRule = true;
            LogNoActiveRule();
            return;
        }

        Routes.Clear();
        // Routes are distinct and sorted by their numeric enum value, so the order does not depend
        // on the API's rule order.
        foreach (var route in _rules.Select(r => r.Route).Distinct().OrderBy(r => (int)r))
        {
            Routes.Add(new DoseRouteOption(route, _localization.GetEnumLabel($"AdministrationRoute_{route}")));
        }

        OnPropertyChanged(nameof(HasRoutes));

        // Prefers the rule whose concentration label matches the line's strength, ignoring case
        // (for example "250 mg/5 ml" matches "250 MG/5 ML"); otherwise it uses the first rule.
        var preferred = _rules.FirstOrDefault(
                r => string.Equals(r.ConcentrationLabel, strength, StringComparison.OrdinalIgnoreCase))
            ?? _rules[0];
        // Setting the route runs BuildConcentrations, which fills Concentrations for that route
        // before the next statement searches it.
        SelectedRoute = Routes.FirstOrDefault(r => r.Route == preferred.Route) ?? Routes[0];
        SelectedConcentration =
            Concentrations.FirstOrDefault(c => c.Rule.Id == preferred.Id) ?? Concentrations.FirstOrDefault();
    }

    private void BuildConcentrations()
    {
        // The previous rule id is kept so that a rule available under the new route stays
        // selected.
        var previousRuleId = SelectedConcentration?.Rule.Id;
        Concentrations.Clear();
        // A null route lists every rule; after Reset, _rules is empty, so the list stays empty.
        foreach (var rule in _rules.Where(r => SelectedRoute is null || r.Route == SelectedRoute.Route))
        {
            Concentrations.Add(new DoseConcentrationOption(rule, rule.ConcentrationLabel));
        }

        SelectedConcentration = Concentrations.FirstOrDefault(c => c.Rule.Id == previousRuleId)
            ?? Concentrations.FirstOrDefault();
    }

    private void ApplyRuleTexts()
    {
        var selectedConcentration = SelectedConcentration;
        if (selectedConcentration is null)
        {
            PopulationText = string.Empty;
            RuleNotesText = string.Empty;
            return;
        }

        // The population text shows only the rule's maximum weight.
        PopulationText = _localization.GetFormattedString(
            "Prescriptions_Calculator_Population",
            selectedConcentration.Rule.MaxWeightKg.FormatQuantityForDisplay());
        // Null notes become empty, which also hides them through IsRuleNotesVisible.
        RuleNotesText = selectedConcentration.Rule.Notes ?? string.Empty;
    }

    private void Recompute()
    {
        // Previous result state is cleared first, so that each early return below leaves no stale
        // range, weight or warning.
        _range = null;
        _weightKg = 0;
        HasResult = false;
        ErrorKey = null;
        DoseWarningText = null;

        var concentration = SelectedConcentration;
        if (concentration is null)
        {
            InterpretedWeightText = string.Empty;
            ClearResultTexts();
            return;
        }

        var rule = concentration.Rule;
        // The interpreted weight is shown whenever the text parses, even when it then fails the
        // bounds check, so the user sees how the input was read.
        InterpretedWeightText = PediatricDoseCalculator.TryParseWeightKg(WeightText, out var parsedWeight)
            ? _localization.GetFormattedString(
                "Prescriptions_Calculator_InterpretedWeight",
                parsedWeight.FormatQuantityForDisplay())
            : string.Empty;

        // A blank weight clears the results without setting an error.
        if (string.IsNullOrWhiteSpace(WeightText))
        {
            ClearResultTexts();
            return;
        }

        // The weight must parse and fall within the selected rule's minimum and maximum;
        // FormatError then quotes those bounds.
        if (!PediatricDoseCalculator.TryValidateWeightKg(
                WeightText, rule.MinWeightKg, rule.MaxWeightKg, out var weightKg))
        {
            ErrorKey = WeightInvalidKey;
            ClearResultTexts();
            return;
        }

        var range = PediatricDoseCalculator.ComputeRange(
            weightKg,
            rule.MgPerKgPerDayMin,
            rule.MgPerKgPerDayMax,
            rule.DosesPerDay,
            rule.MaxMgPerDay,
            rule.ConcentrationMgPerMl);
        // When no range can be computed, the rule is logged as unusable and only the result texts
        // are cleared; no error key is set.
        if (range is null)
        {
            LogRuleIncoherent(rule.Id);
            ClearResultTexts();
            return;
        }

        _range = range;
        _weightKg = weightKg;
        HasResult = true;
        ApplyRangeTexts(range, rule);
        // The chosen volume is prefilled with the range minimum under the guard; its change hook
        // still runs EvaluateSelectedDose to fill the milligram text.
        _isPrefillingSelectedDose = true;
        try
        {
            SelectedMlText = range.MlPerDoseMin.FormatQuantityForDisplay();
        }
        finally
        {
            _isPrefillingSelectedDose = false;
        }

        InsertCommand.NotifyCanExecuteChanged();
    }

    private void ApplyRangeTexts(PediatricDoseRange range, DoseCalculatorRuleDto rule)
    {
        // A single-value range shows one number; otherwise both bounds go through the range format
        // string.
        MgPerDoseText = range.IsSingleValue
            ? range.MgPerDoseMin.FormatQuantityForDisplay()
            : _localization.GetFormattedString(
                "Prescriptions_Calculator_Range",
                range.MgPerDoseMin.FormatQuantityForDisplay(),
                range.MgPerDoseMax.FormatQuantityForDisplay());
        MlPerDoseText = range.IsSingleValue
            ? range.MlPerDoseMin.FormatQuantityForDisplay()
            : _localization.GetFormattedString(
                "Prescriptions_Calculator_Range",
                range.MlPerDoseMin.FormatQuantityForDisplay(),
                range.MlPerDoseMax.FormatQuantityForDisplay());
        FrequencyText = PrescriptionTextFormatter.FormatFrequency(
            _localization, range.DosesPerDay, range.HoursBetweenDoses);
        // The usual dose repeats the rule's mg/kg/day bounds, not values scaled by the weight.
        UsualDoseText = _localization.GetFormattedString(
            "Prescriptions_Calculator_UsualDose",
            rule.MgPerKgPerDayMin.FormatQuantityForDisplay(),
            rule.MgPerKgPerDayMax.FormatQuantityForDisplay());
    }

    private void EvaluateSelectedDose()
    {
        DoseWarningText = null;
        SelectedMgText = string.Empty;

        var concentration = SelectedConcentration;
        // Without a concentration, a range or a parsable volume, the milligram text and the
        // warning are left empty.
        if (concentration is null || _range is null || !TryParseSelectedMl(out var mlPerDose))
        {
            return;
        }

        if (PediatricDoseCalculator.MilligramsForVolume(mlPerDose, concentration.Rule.ConcentrationMgPerMl) is { } mgPerDose)
        {
            SelectedMgText = _localization.GetFormattedString(
                "Prescriptions_Calculator_SelectedMilligrams",
                mgPerDose.FormatQuantityForDisplay());
        }

        // The check is made on the volume, but the warning quotes the range's milligram bounds.
        if (!_range.Contains(mlPerDose))
        {
            DoseWarningText = _localization.GetFormattedErrorMessage(
                DoseOutOfRangeKey,
                _range.MgPerDoseMin.FormatQuantityForDisplay(),
                _range.MgPerDoseMax.FormatQuantityForDisplay());
        }
    }

    /// <summary>
    /// The volume is parsed with the weight parser, so it accepts the same number formats as the
    /// weight field.
    /// </summary>
    private bool TryParseSelectedMl(out decimal mlPerDose) =>
        PediatricDoseCalculator.TryParseWeightKg(SelectedMlText, out mlPerDose);

    private void ClearResultTexts()
    {
        MgPerDoseText = string.Empty;
        MlPerDoseText = string.Empty;
        FrequencyText = string.Empty;
        UsualDoseText = string.Empty;
        SelectedMgText = string.Empty;
        DoseWarningText = null;
        // Blanking the volume also runs EvaluateSelectedDose; the guard only skips that hook's
        // refresh, which is raised once below.
        _isPrefillingSelectedDose = true;
        try
        {
            SelectedMlText = string.Empty;
        }
        finally
        {
            _isPrefillingSelectedDose = false;
        }

        InsertCommand.NotifyCanExecuteChanged();
    }

    private void ApplyOptionLabels()
    {
        // Route options are recreated with labels in the new language, keeping their order and
        // restoring the selection by enum value. Concentration labels come from the rule data and
        // are not relabeled.
        var selectedRoute = SelectedRoute?.Route;
        var routes = Routes.Select(option => option.Route).ToList();
        Routes.Clear();
        foreach (var route in routes)
        {
            Routes.Add(new DoseRouteOption(route, _localization.GetEnumLabel($"AdministrationRoute_{route}")));
        }

        // Assigning a new option object runs OnSelectedRouteChanged, which rebuilds the
        // concentrations and runs Recompute.
        SelectedRoute = Routes.FirstOrDefault(option => option.Route == selectedRoute);
        ApplyRuleTexts();
    }

    private string FormatError(string errorKey)
    {
        // Only the weight error takes arguments, the selected rule's bounds; other keys, or no
        // selection, use the plain message.
        if (errorKey == WeightInvalidKey
            && SelectedConcentration is { } selectedConcentration)
        {
            return _localization.GetFormattedErrorMessage(
                errorKey,
                selectedConcentration.Rule.MinWeightKg.FormatQuantityForDisplay(),
                selectedConcentration.Rule.MaxWeightKg.FormatQuantityForDisplay());
        }

        return _localization.GetErrorMessage(errorKey);
    }

    private void Close()
    {
        IsOpen = false;
        Reset();
    }

    private void Reset()
    {
        // Rules are emptied before the selections are nulled, so the hooks fired by those
        // assignments rebuild empty lists. Clearing WeightText runs Recompute with no
        // concentration.
        _rules = [];
        _range = null;
        _weightKg = 0;
        Routes.Clear();
        Concentrations.Clear();
        SelectedRoute = null;
        SelectedConcentration = null;
        HasNoRule = false;
        HasResult = false;
        TitleText = string.Empty;
        PopulationText = string.Empty;
        RuleNotesText = string.Empty;
        InterpretedWeightText = string.Empty;
        WeightText = string.Empty;
        ErrorKey = null;
        ClearResultTexts();
    }

    #region Journal

    /// <summary>
    /// The logging methods are source-generated. They record only rule ids, dose counts and API
    /// codes, never weights or doses.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Posologie calculee inseree depuis la regle de dose {DoseRuleId} ({DosesPerDay} prises par jour)")]
    private partial void LogPosologyInserted(int doseRuleId, int dosesPerDay);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Regle de dose {DoseRuleId} inexploitable : aucun intervalle servi (RG-M04-021)")]
    private partial void LogRuleIncoherent(int doseRuleId);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Aucune regle de dose active pour la ligne : calculateur sans resultat (RG-M04-009)")]
    private partial void LogNoActiveRule();

    /// <summary>
    /// The status code and error code come from the ApiException caught in OpenAsync.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API calculateur de dose en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    #endregion
}
