/*
 * Loads one year's fiscal dashboard from the API client and turns it into the display strings,
 * flags and row collections that the view binds to. Every refresh goes through LoadAsync: on
 * navigation, on a language change, from the load command and after a year shift. LoadAsync
 * formats the year, fetches the dashboard and hands it to Apply. API refusals become a localized
 * ErrorText and a warning log instead of propagating. Indicator clicks are parsed into a
 * FiscalSection and raised through SectionRequested for the host to open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// ViewModel du tableau de bord fiscal (PRD M15 §12.1) — indicateurs de l'année, jalons
/// et dernières déclarations, chacun ouvrable d'un seul clic dans sa section.
/// </summary>
public sealed partial class FiscalDashboardViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ILogger<FiscalDashboardViewModel> _logger;

    [ObservableProperty] private int year;
    [ObservableProperty] private string yearText = string.Empty;
    [ObservableProperty] private string regimeText = string.Empty;
    [ObservableProperty] private string turnoverText = string.Empty;
    [ObservableProperty] private string deductibleText = string.Empty;
    [ObservableProperty] private string profitText = string.Empty;
    [ObservableProperty] private string estimatedTaxText = string.Empty;
    [ObservableProperty] private string closedMonthsNotice = string.Empty;
    [ObservableProperty] private bool hasNoProjection;
    [ObservableProperty] private double thresholdRatio;
    [ObservableProperty] private string thresholdText = string.Empty;
    [ObservableProperty] private bool isOverThreshold;
    [ObservableProperty] private bool showsThreshold;
    [ObservableProperty] private string missingParameterNotice = string.Empty;
    [ObservableProperty] private ObservableCollection<FiscalDeadlineRow> deadlines = [];
    [ObservableProperty] private int overdueCount;
    [ObservableProperty] private bool hasOverdue;
    [ObservableProperty] private bool hasNoDeadline;
    [ObservableProperty] private ObservableCollection<FiscalDashboardDeclarationRow> recentDeclarations = [];
    [ObservableProperty] private bool hasNoDeclaration;
    [ObservableProperty] private string errorText = string.Empty;

    public FiscalDashboardViewModel(
        IFiscalApiClient fiscal,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalDashboardViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _localization = localization;
        _logger = logger;
        // The first load shows the injected clock's current year.
        Year = clock.Today.Year;
        // Language changes are routed to Receive, so every label is rebuilt in the new language.
        messenger.Register<FiscalDashboardViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    /// <summary>Section qu'un indicateur du tableau de bord demande d'ouvrir.</summary>
    public event EventHandler<FiscalSection>? SectionRequested;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private void ShowSection(string section)
    {
        // The command parameter must match a FiscalSection name exactly, case included. Unparsable
        // values raise no event and report nothing.
        if (Enum.TryParse<FiscalSection>(section, ignoreCase: false, out var fiscalSection))
        {
            SectionRequested?.Invoke(this, fiscalSection);
        }
    }

    /// <summary>Le tableau de bord exprime des libellés — il recharge à la bascule de langue.</summary>
    public void Receive(LanguageChangedMessage message) => LoadAsync();

    [RelayCommand]
    private Task PreviousYearAsync() => ShiftYearAsync(-1);

    [RelayCommand]
    private Task NextYearAsync() => ShiftYearAsync(1);

    private async Task ShiftYearAsync(int direction)
    {
        // Year moves by one with no bounds, and the dashboard reloads for the new year.
        Year += direction;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsBusy is cleared in finally, so it drops even when the call throws. Only ApiException
        // is caught, and any other exception propagates after finally runs.
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            // YearText is set before the await, so the header shows the requested year even if the
            // fetch fails. The format pads to four digits, so 987 becomes "0987".
            YearText = Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
            var dashboard = await _fiscal.GetFiscalDashboardAsync(Year);
            Apply(dashboard);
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

    private void Apply(FiscalDashboardDto dashboard)
    {
        // The resource key is built from the regime's enum name.
        RegimeText = _localization.GetString($"Fiscal_Regime_{dashboard.Regime}");
        TurnoverText = Amount(dashboard.TurnoverCts);
        DeductibleText = Amount(dashboard.DeductibleCts);
        ProfitText = Amount(dashboard.ProfitCts);
        EstimatedTaxText = Amount(dashboard.EstimatedTaxCts);
        HasNoProjection = !dashboard.HasProjection;
        // With a projection, the notice reports how many months are closed. Otherwise it shows the
        // no-projection message.
        ClosedMonthsNotice = dashboard.HasProjection
            ? _localization.GetFormattedString("Fiscal_Annual_ClosedMonths", dashboard.ClosedMonths)
            : _localization.GetString("Fiscal_Annual_NoProjection");

        // The gauge appears only for the Ifu regime with a positive threshold, which also keeps
        // the ratio below from dividing by zero.
        ShowsThreshold = dashboard.Regime == Domain.Enums.TaxRegime.Ifu
                         && dashboard.IfuThresholdCts > 0;
        IsOverThreshold = dashboard.IsOverIfuThreshold;
        // For a projected turnover of 300000 centimes against a 600000 threshold, the ratio is
        // 0.5. Above the threshold it clamps to 1, while IsOverThreshold comes from the server
        // flag.
        ThresholdRatio = ShowsThreshold
            ? Math.Clamp(dashboard.ProjectedTurnoverCts / (double)dashboard.IfuThresholdCts, 0, 1)
            : 0;
        ThresholdText = ShowsThreshold
            ? $"{MoneyFormat.FromCentimes(dashboard.ProjectedTurnoverCts)} / {Amount(dashboard.IfuThresholdCts)}"
            : string.Empty;

        var missing = dashboard.MissingParameter;
        // A parameter the server reports as missing is inserted into the ERR_M15_07 message.
        MissingParameterNotice = missing is not null
            ? _localization.GetFormattedErrorMessage("ERR_M15_07", missing)
            : string.Empty;

        // The collections are replaced rather than cleared, so bindings update through the
        // property change.
        Deadlines = new ObservableCollection<FiscalDeadlineRow>(
            dashboard.Deadlines.Select(d => FiscalDeadlineRow.From(d, _localization)));
        HasNoDeadline = Deadlines.Count == 0;

        // The overdue count comes from the server, not from counting Deadlines.
        OverdueCount = dashboard.OverdueCount;
        HasOverdue = dashboard.OverdueCount > 0;

        RecentDeclarations = new ObservableCollection<FiscalDashboardDeclarationRow>(
            dashboard.RecentDeclarations.Select(d => FiscalDashboardDeclarationRow.From(d, _localization)));
        HasNoDeclaration = RecentDeclarations.Count == 0;
    }

    /// <summary>
    /// Amounts arrive in centimes, are converted by MoneyFormat and then inserted into the
    /// localized amount template.
    /// </summary>
    private string Amount(long centimes) =>
        _localization.GetFormattedString("Common_AmountDa", MoneyFormat.FromCentimes(centimes));

    /// <summary>
    /// Only the refusal's error code is logged, under event 6630.
    /// </summary>
    [LoggerMessage(EventId = 6630, Level = LogLevel.Warning, Message = "Tableau de bord fiscal refusé : {ErrorCode}")]
    private partial void LogRefused(string? errorCode);
}
