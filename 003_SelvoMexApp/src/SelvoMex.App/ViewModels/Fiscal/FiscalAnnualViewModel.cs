/*
 * View model for the yearly tax review screen. LoadAsync fetches three things for the selected
 * year, one after another: the estimate, the CASNOS declaration and the annual declarations. It
 * turns each into display strings and flags. Simulation overwrites the estimate display with a
 * server-computed estimate built from the typed turnover and expenses. Any later reload (change of
 * year or language, clearing the simulation, or a successful write) brings back the real figures.
 * Write commands require CanEdit and reload everything once the server accepts, so the screen
 * always shows server state. API refusals become a localized ErrorText and a warning log entry
 * carrying the error code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using System.Collections.ObjectModel;
namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Écran Bilan annuel (M15) — estimation en centimes, comparaison des deux lignes de
/// calcul (régime forfaitaire IFU et régime réel), seuil, simulation de la fin d'année,
/// cotisation CASNOS déclarée puis payée, déclarations annuelles et leur édition imprimable. Le calcul
/// appartient au moteur ; ce poste ne fait que présenter, et envoie chaque saisie pour contrôle.</summary>
public sealed partial class FiscalAnnualViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<FiscalAnnualViewModel> _logger;

    /// <summary>
    /// The year every API call uses. It starts at the clock's current year, and the year commands
    /// change it before reloading.
    /// </summary>
    [ObservableProperty]
    private int year;

    [ObservableProperty]
    private bool isIfuRegime;

    [ObservableProperty]
    private bool hasNoProjection;

    [ObservableProperty]
    private bool isOverThreshold;

    /// <summary>
    /// Set only when the IFU regime applies and the estimate exceeds the IFU threshold (see
    /// ApplyEstimate).
    /// </summary>
    [ObservableProperty]
    private bool isSimulated;

    /// <summary>
    /// Kept as DateTime? so a date picker can bind to it. PayCasnosAsync converts it to DateOnly
    /// and rejects a null value.
    /// </summary>
    [ObservableProperty]
    private DateTime? casnosPaymentDate;

    [ObservableProperty]
    private bool isCasnosGenerated;

    [ObservableProperty]
    private bool isCasnosPrefilled;

    /// <summary>
    /// Derived from the paid amount being above zero, not from a separate flag.
    /// </summary>
    [ObservableProperty]
    private bool isCasnosPaid;

    [ObservableProperty]
    private string yearText = string.Empty;

    [ObservableProperty]
    private string turnoverText = string.Empty;

    [ObservableProperty]
    private string profitText = string.Empty;

    [ObservableProperty]
    private string ifuTaxText = string.Empty;

    /// <summary>
    /// The three IFU parts are formatted without the currency label that Amount adds to the other
    /// figures.
    /// </summary>
    [ObservableProperty]
    private string ifuFirstText = string.Empty;

    [ObservableProperty]
    private string ifuSecondText = string.Empty;

    [ObservableProperty]
    private string ifuThirdText = string.Empty;

    [ObservableProperty]
    private string irgTaxText = string.Empty;

    [ObservableProperty]
    private string casnosText = string.Empty;

    [ObservableProperty]
    private string ifuTotalText = string.Empty;

    [ObservableProperty]
    private string realTotalText = string.Empty;

    [ObservableProperty]
    private string differenceText = string.Empty;

    [ObservableProperty]
    private string differenceNotice = string.Empty;

    [ObservableProperty]
    private string ifuBadgeText = string.Empty;

    [ObservableProperty]
    private string realBadgeText = string.Empty;

    [ObservableProperty]
    private string projectionNotice = string.Empty;

    [ObservableProperty]
    private string thresholdText = string.Empty;

    [ObservableProperty]
    private string simulatedTurnoverText = string.Empty;

    [ObservableProperty]
    private string simulatedExpensesText = string.Empty;

    /// <summary>
    /// Editable input; GenerateCasnosAsync parses it into centimes.
    /// </summary>
    [ObservableProperty]
    private string declaredIncomeText = string.Empty;

    [ObservableProperty]
    private string retainedBaseText = string.Empty;

    [ObservableProperty]
    private string casnosRateText = string.Empty;

    [ObservableProperty]
    private string casnosDueText = string.Empty;

    [ObservableProperty]
    private string casnosPaidText = string.Empty;

    /// <summary>
    /// Prefilled by ApplyCasnos with the paid amount if something was paid, otherwise with the
    /// amount due.
    /// </summary>
    [ObservableProperty]
    private string casnosPaymentText = string.Empty;

    [ObservableProperty]
    private string casnosReference = string.Empty;

    /// <summary>
    /// Replaced with a new collection on every load rather than updated in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AnnualFormRow> annualForms = new();

    [ObservableProperty]
    private string errorText = string.Empty;

    public FiscalAnnualViewModel(
        IFiscalApiClient fiscal,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalAnnualViewModel> logger)
    {
        // Session and clock are used right away by CanEdit and the Year default, and messenger is
        // used for registration below.
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        PrintPreview = printPreview;
        _localization = localization;
        _session = session;
        _logger = logger;
        Year = clock.Today.Year;

        // The static lambda captures nothing and forwards to Receive, so each language change
        // triggers a reload.
        messenger.Register<FiscalAnnualViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Aperçu avant impression des documents de ce poste (CASNOS déclaré, déclaration annuelle).</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Rôle Administrateur uniquement pour les opérations d'écriture : déclaration CASNOS,
    /// paiement CASNOS, édition des déclarations annuelles.</summary>
    public bool CanEdit
    {
        get
        {
            // Evaluated on every read, so it becomes false as soon as the session has no user or a
            // user who is not Admin.
            var user = _session.CurrentUser;
            return user is not null && user.Role == UserRole.Admin;
        }
    }

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// Fire-and-forget reload so all strings are rebuilt in the new language. ApiExceptions are
    /// still caught inside LoadAsync.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => _ = LoadAsync();

    [RelayCommand]
    private Task PreviousYearAsync() => ShiftYearAsync(-1);

    [RelayCommand]
    private Task NextYearAsync() => ShiftYearAsync(1);

    private async Task ShiftYearAsync(int direction)
    {
        // Year changes before the reload so LoadAsync fetches the new year. For example, 2024 with
        // direction -1 loads 2023.
        Year += direction;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SimulateAsync()
    {
        // Turnover is required; an unparsable or empty value stops the simulation with ERR_M15_14.
        if (!PaymentText.TryParseAmountCts(SimulatedTurnoverText, out long turnoverCts))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        // Expenses are optional: blank counts as zero, while any non-blank text must parse.
        long expensesCts = 0;
        if (!string.IsNullOrWhiteSpace(SimulatedExpensesText)
            && !PaymentText.TryParseAmountCts(SimulatedExpensesText, out expensesCts))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            var result = await _fiscal.SimulateEstimateAsync(new SimulateEstimateRequest(Year, turnoverCts, expensesCts));
            // simulated: true switches ProjectionNotice to the simulation notice and sets
            // IsSimulated.
            ApplyEstimate(result, simulated: true);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ClearSimulationAsync()
    {
        SimulatedTurnoverText = string.Empty;
        SimulatedExpensesText = string.Empty;
        // With the inputs emptied, the reload replaces the simulated figures with the real
        // estimate.
        return LoadAsync();
    }

    [RelayCommand]
    private async Task GenerateCasnosAsync()
    {
        // Returns without a message when the user is not an admin or the declaration already
        // exists, so generation is attempted only once per year.
        if (!CanEdit || IsCasnosGenerated)
        {
            return;
        }

        if (!PaymentText.TryParseAmountCts(DeclaredIncomeText, out long incomeCts))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_13");
            return;
        }

        ErrorText = string.Empty;
        try
        {
            await _fiscal.GenerateCasnosAsync(new GenerateCasnosRequest(Year, incomeCts));
            // The reload picks up the base, rate and amounts the server computed from the declared
            // income.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task PayCasnosAsync()
    {
        // A payment is only possible once the declaration has been generated.
        if (!CanEdit || !IsCasnosGenerated)
        {
            return;
        }

        if (!PaymentText.TryParseAmountCts(CasnosPaymentText, out long paidCts))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }
        // The pattern match both rejects a missing date and unwraps it into paidOn.
        if (CasnosPaymentDate is not { } paidOn)
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_10");
            return;
        }

        ErrorText = string.Empty;
        try
        {
            // The time of day is dropped by DateOnly.FromDateTime; the reference is sent even when
            // empty.
            await _fiscal.PayCasnosAsync(
                Year,
                new PayCasnosRequest(paidCts, DateOnly.FromDateTime(paidOn), CasnosReference));
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task GenerateAnnualAsync(AnnualFormRow? row)
    {
        // row is the command parameter and may be null when the binding supplies none.
        if (row is null || !CanEdit || !row.CanGenerate)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            await _fiscal.GenerateAnnualAsync(new GenerateAnnualRequest(Year, row.Type));
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task PrintCasnosAsync()
    {
        if (!IsCasnosGenerated)
        {
            return;
        }

        // The CASNOS sheet is identified by the year, while the annual recap below is identified
        // by its declaration id.
        await PrintPreview.OpenForEmissionAsync(DocumentType.CasnosSheet, Year);
    }

    [RelayCommand]
    private async Task PrintAnnualAsync(AnnualFormRow? row)
    {
        // Rows without a DeclarationId have not been generated yet, so there is nothing to print.
        if (row?.DeclarationId is not { } declarationId)
        {
            return;
        }

        await PrintPreview.OpenForEmissionAsync(DocumentType.BncAnnualRecap, declarationId);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            // Invariant culture with four digits, so 987 shows as "0987" whatever the UI language.
            YearText = Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);

            // The calls run in sequence: if one throws, the later ones are skipped and the
            // sections already applied keep their new values.
            var estimate = await _fiscal.GetEstimateAsync(Year);
            // simulated: false clears any simulation state left from an earlier SimulateAsync.
            ApplyEstimate(estimate, simulated: false);

            var casnos = await _fiscal.GetCasnosAsync(Year);
            ApplyCasnos(casnos);

            var annuals = await _fiscal.GetAnnualDeclarationsAsync(Year);
            AnnualForms = new ObservableCollection<AnnualFormRow>(
                annuals.Declarations.Select(d => AnnualFormRow.From(d, _localization)));
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyEstimate(FiscalEstimateDto estimate, bool simulated)
    {
        IsSimulated = simulated;
        IsIfuRegime = estimate.Regime == TaxRegime.Ifu;

        var applies = _localization.GetString("Fiscal_Parameters_InForce");
        IfuBadgeText = IsIfuRegime ? applies : string.Empty;
        // Exactly one of the two columns gets the "in force" badge; the other badge is an empty
        // string.
        RealBadgeText = IsIfuRegime ? string.Empty : applies;

        HasNoProjection = !estimate.HasProjection;

        TurnoverText = Amount(estimate.TurnoverCts);
        ProfitText = Amount(estimate.ProfitCts);

        IfuTaxText = Amount(estimate.IfuTaxCts);
        IfuFirstText = MoneyFormat.FromCentimes(estimate.IfuFirstCts);
        IfuSecondText = MoneyFormat.FromCentimes(estimate.IfuSecondCts);
        IfuThirdText = MoneyFormat.FromCentimes(estimate.IfuThirdCts);
        IrgTaxText = Amount(estimate.IrgTaxCts);
        CasnosText = Amount(estimate.CasnosCts);

        IfuTotalText = Amount(estimate.IfuTotalCts);
        RealTotalText = Amount(estimate.RealTotalCts);
        // Only the magnitude is shown, and the sign picks the notice. A positive DifferenceCts
        // means the real regime is cheaper, a negative one means IFU is cheaper, and zero means
        // equal cost. For example, -1200 shows the amount of 1200 centimes with the IFU-cheaper
        // notice.
        DifferenceText = Amount(Math.Abs(estimate.DifferenceCts));
        DifferenceNotice = estimate.DifferenceCts switch
        {
            > 0 => _localization.GetString("Fiscal_Annual_RealCheaper"),
            < 0 => _localization.GetString("Fiscal_Annual_IfuCheaper"),
            _ => _localization.GetString("Fiscal_Annual_SameCost")
        };

        // Priority order: the simulation notice first, then the count of closed months when a
        // projection exists, otherwise the no-projection notice.
        ProjectionNotice = simulated
            ? _localization.GetString("Fiscal_Annual_SimulationNotice")
            : estimate.HasProjection
                ? _localization.GetFormattedString("Fiscal_Annual_ClosedMonths", estimate.ClosedMonths)
                : _localization.GetString("Fiscal_Annual_NoProjection");

        ThresholdText = Amount(estimate.IfuThresholdCts);
        // Exceeding the threshold is flagged only under the IFU regime; under the real regime it
        // stays false.
        IsOverThreshold = estimate.IsOverIfuThreshold && estimate.Regime == TaxRegime.Ifu;
    }

    /// <summary>
    /// Reporte la déclaration CASNOS de l'année : revenu déclaré (modifiable tant qu'elle n'est pas
    /// générée), assiette retenue, taux, montants dû et payé ; le paiement se propose au montant dû.
    /// </summary>
    private void ApplyCasnos(CasnosDto casnos)
    {
        IsCasnosGenerated = casnos.IsGenerated;
        IsCasnosPrefilled = casnos.IsPrefilled;
        IsCasnosPaid = casnos.AmountPaidCts > 0;
        // Formatted with PaymentText so the editable field round-trips through TryParseAmountCts.
        DeclaredIncomeText = PaymentText.FormatAmount(casnos.DeclaredIncomeCts);
        RetainedBaseText = Amount(casnos.RetainedBaseCts);
        // Invariant culture with at most two decimals: 15 shows "15 %" and 7.5 shows "7.5 %".
        CasnosRateText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{casnos.RatePercent:0.##} %");
        CasnosDueText = Amount(casnos.AmountDueCts);
        CasnosPaidText = Amount(casnos.AmountPaidCts);
        CasnosPaymentText = PaymentText.FormatAmount(IsCasnosPaid ? casnos.AmountPaidCts : casnos.AmountDueCts);
        // DateOnly becomes a DateTime at midnight for the picker, and null stays null.
        CasnosPaymentDate = casnos.PaymentDate?.ToDateTime(TimeOnly.MinValue);
        // A null reference becomes empty so the text field never binds to null.
        CasnosReference = casnos.Reference ?? string.Empty;
    }

    /// <summary>
    /// Every labelled amount goes through the Common_AmountDa resource, which receives the
    /// formatted centimes value.
    /// </summary>
    private string Amount(long centimes) =>
        _localization.GetFormattedString("Common_AmountDa", MoneyFormat.FromCentimes(centimes));

    /// <summary>
    /// Source-generated logging method (event 6600, Warning), called after each refused API call
    /// with the exception's error code.
    /// </summary>
    [LoggerMessage(EventId = 6600, Level = LogLevel.Warning, Message = "Écran annuel refusé : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
