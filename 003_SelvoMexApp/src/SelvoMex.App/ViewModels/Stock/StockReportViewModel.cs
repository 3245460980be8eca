using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Rapport de période de la gestion de stock (le jour, la semaine, le mois,
/// l'année ou un intervalle) : le total des entrées et des sorties et leur
/// solde sur la période, puis la vente ventilée par moyen de paiement et les
/// dépenses ventilées par catégorie. Ce composant n'écrit rien.
/// </summary>
/// <remarks>
/// <para>
/// Alimenté par <see cref="IStockApiClient"/> ; l'impression passe par
/// <see cref="PrintPreview"/> (document <see cref="DocumentType.StockPeriodReport"/>),
/// commande active seulement lorsque le rapport est chargé. Re-récupère à chaque
/// <see cref="LanguageChangedMessage"/> lorsque la vue est ouverte.
/// </para>
/// <para>
/// Une période est un jour, une semaine calendaire (lundi → dimanche), un
/// mois, une année, ou un intervalle saisi librement.
/// </para>
/// </remarks>
public sealed partial class StockReportViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IStockApiClient _stock;
    private readonly IClock _clock;
    private readonly LocalizationService _localization;
    private readonly ILogger<StockReportViewModel> _logger;

    private StockPeriodReportDto? _report;
    private ApiException? _refusal;
    private int _loadVersion;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private DateOnly selectedDate;

    [ObservableProperty]
    private DateOnly rangeFrom;

    [ObservableProperty]
    private DateOnly rangeTo;

    [ObservableProperty]
    private bool isNetNegative;

    [ObservableProperty]
    private bool isEmpty;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRange))]
    private StockPeriodMode periodMode = StockPeriodMode.Month;

    [ObservableProperty]
    private string periodText = string.Empty;

    [ObservableProperty]
    private string revenueText = string.Empty;

    [ObservableProperty]
    private string expenseText = string.Empty;

    [ObservableProperty]
    private string netText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<StockBreakdownRow> expensesByCategory = new();

    [ObservableProperty]
    private ObservableCollection<StockBreakdownRow> revenuesByMethod = new();

    /// <summary>
    /// Crée la vue de rapport et l'abonne aux changements de langue de
    /// <paramref name="messenger"/>.
    /// </summary>
    /// <param name="stock">Client de l'API du rapport.</param>
    /// <param name="printPreview">Aperçu d'impression du document de stock.</param>
    /// <param name="clock">Horloge, date d'aujourd'hui.</param>
    /// <param name="localization">Chaînes localisées.</param>
    /// <param name="messenger">Bus de messages.</param>
    /// <param name="logger">Journal structuré.</param>
    public StockReportViewModel(
        IStockApiClient stock,
        PrintPreviewViewModel printPreview,
        IClock clock,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<StockReportViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _stock = stock;
        _clock = clock;
        _localization = localization;
        _logger = logger;
        PrintPreview = printPreview;

        var today = clock.Today;
        selectedDate = today;
        // The default range runs from the first of the current month to today.
        rangeFrom = new DateOnly(today.Year, today.Month, 1);
        rangeTo = today;

        messenger.Register<StockReportViewModel, LanguageChangedMessage>(this, static (recipient, message) => recipient.Receive(message));
    }

    /// <summary>Aperçu d'impression du document de stock.</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Vrai pour un intervalle saisi librement.</summary>
    public bool IsRange => PeriodMode == StockPeriodMode.Range;

    /// <summary>Ouvre le rapport sur la période courante et charge ses données.</summary>
    public async Task OpenAsync()
    {
        // A refusal from an earlier session is cleared so it is not shown again when the view
        // reopens.
        _refusal = null;
        ErrorMessage = null;
        IsOpen = true;
        await LoadAsync();
    }

    /// <summary>Ferme le rapport, en annulant l'aperçu d'impression s'il est ouvert.</summary>
    [RelayCommand]
    private void Close()
    {
        // The print preview is cancelled first so it does not stay open over a closed report.
        if (PrintPreview.IsOpen)
        {
            PrintPreview.CancelCommand.Execute(null);
        }

        IsOpen = false;
    }

    /// <summary>Ouvre la période choisie (jour, semaine, mois, année, intervalle), sans changer la date de référence.</summary>
    [RelayCommand]
    private async Task SelectPeriodAsync(StockPeriodMode mode)
    {
        // Only the mode changes. SelectedDate is kept, so the new period is resolved around the
        // same date.
        PeriodMode = mode;
        await LoadAsync();
    }

    /// <summary>Recule d'une période (jour, semaine, mois, année, ou durée de l'intervalle).</summary>
    [RelayCommand]
    private Task PreviousAsync() => StepAsync(-1);

    /// <summary>Avance d'une période (jour, semaine, mois, année, ou durée de l'intervalle).</summary>
    [RelayCommand]
    private Task NextAsync() => StepAsync(1);

    /// <summary>Recharge la période courante depuis l'API.</summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>Imprime la période courante (<see cref="DocumentType.StockPeriodReport"/>).</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAsync()
    {
        // The print request uses the same bounds as the display, taken from ResolvePeriod.
        var (fromDate, toDate) = ResolvePeriod();
        await PrintPreview.OpenForEmissionAsync(
            DocumentType.StockPeriodReport,
            sourceId: 0,
            new DocumentParametersDto(From: fromDate, To: toDate));
    }

    private bool CanPrint() => _report is not null;

    private async Task StepAsync(int direction)
    {
        switch (PeriodMode)
        {
            case StockPeriodMode.Day:
                SelectedDate = SelectedDate.AddDays(direction);
                break;
            case StockPeriodMode.Week:
                SelectedDate = SelectedDate.AddDays(7 * direction);
                break;
            case StockPeriodMode.Month:
                // AddMonths clamps the day to the month's end: 31 January becomes 28 or 29
                // February, and stepping back does not restore the 31st.
                SelectedDate = SelectedDate.AddMonths(direction);
                break;
            case StockPeriodMode.Year:
                SelectedDate = SelectedDate.AddYears(direction);
                break;
            default:
                var (from, to) = ResolvePeriod();
                // The length counts both ends, so 1 to 10 is 10 days and one step moves the range
                // to 11 to 20. It is read from ResolvePeriod, so an inverted range is put in order
                // before stepping.
                var length = to.DayNumber - from.DayNumber + 1;
                RangeFrom = from.AddDays(length * direction);
                RangeTo = to.AddDays(length * direction);
                break;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var (fromDate, toDate) = ResolvePeriod();
        // Each load takes a new version. A response whose version is no longer current belongs to
        // an older request and is dropped, so a slow earlier call cannot overwrite a newer period.
        var version = ++_loadVersion;
        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            var report = await _stock.GetPeriodReportAsync(fromDate, toDate);
            // A newer load has started since this call; its result wins.
            if (version != _loadVersion)
            {
                return;
            }

            Apply(report);
            LogReportLoaded(fromDate, toDate);
        }
        catch (ApiException ex)
        {
            // A refusal from a superseded request is ignored too, so it does not show an error
            // over the current period.
            if (version != _loadVersion)
            {
                return;
            }

            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            // Only the latest load clears the busy flag. Otherwise an older call finishing first
            // would clear it while the newer one is still running.
            if (version == _loadVersion)
            {
                IsBusy = false;
            }

            // This runs on every outcome because CanPrint depends on _report, which only a
            // successful load sets.
            PrintCommand.NotifyCanExecuteChanged();
        }
    }

    private void Apply(StockPeriodReportDto report)
    {
        _report = report;
        ExpensesByCategory = new ObservableCollection<StockBreakdownRow>(
            report.ExpensesByCategory.Select(group => StockBreakdownRow.From(_localization, group.Label, group.AmountCts, group.LineCount)));
        RevenuesByMethod = new ObservableCollection<StockBreakdownRow>(
            report.RevenuesByMethod.Select(group => StockBreakdownRow.From(_localization, StockText.FormatMethod(_localization, group.Method), group.AmountCts, group.LineCount)));
        // The report counts as empty only when both totals are zero and neither breakdown has
        // rows.
        IsEmpty = report is not null && report.RevenueCts == 0 && report.ExpenseCts == 0
            && ExpensesByCategory.Count == 0 && RevenuesByMethod.Count == 0;
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        ApplyPeriodText();
        if (_report is not { } report)
        {
            RevenueText = string.Empty;
            ExpenseText = string.Empty;
            NetText = string.Empty;
            IsNetNegative = false;
            return;
        }

        RevenueText = StockText.FormatAmountDa(_localization, report.RevenueCts);
        ExpenseText = StockText.FormatAmountDa(_localization, report.ExpenseCts);
        NetText = StockText.FormatAmountDa(_localization, report.NetCts);
        IsNetNegative = report.NetCts < 0;
    }

    private void ApplyPeriodText()
    {
        var (fromDate, toDate) = ResolvePeriod();
        PeriodText = PeriodMode switch
        {
            StockPeriodMode.Day => StockText.FormatDate(fromDate),
            StockPeriodMode.Month => new DateTime(fromDate.Year, fromDate.Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            StockPeriodMode.Year => fromDate.Year.ToString(CultureInfo.InvariantCulture),
            _ => _localization.GetFormattedString("Stock_Report_Range", StockText.FormatDate(fromDate), StockText.FormatDate(toDate)),
        };
    }

    /// <summary>
    /// Résout la période affichée en bornes de la requête du rapport, selon le
    /// mode : jour = 1 j, semaine = lundi → dimanche, mois, année, ou
    /// intervalle saisi (inversé → mis dans l'ordre chronologique).
    /// </summary>
    /// <returns>
    /// <b>Quoi</b> — les bornes (<c>FromDate</c>, <c>ToDate</c>) de la période.
    /// <br/><b>Pourquoi</b> — ne déduire la période qu'à un seul endroit, pour
    /// cohérence entre l'affichage, <see cref="StepAsync"/> et l'impression.
    /// </returns>
    private (DateOnly FromDate, DateOnly ToDate) ResolvePeriod()
    {
        switch (PeriodMode)
        {
            case StockPeriodMode.Day:
                return (SelectedDate, SelectedDate);

            case StockPeriodMode.Week:
                // DayOfWeek numbers Sunday as 0, so (d + 6) % 7 counts days since Monday: Monday 0
                // … Sunday 6. A Sunday steps back 6 days to the Monday that opens its week.
                var fromDate = SelectedDate.AddDays(-(((int)SelectedDate.DayOfWeek + 6) % 7));
                return (fromDate, fromDate.AddDays(6));

            case StockPeriodMode.Month:
                var month = new DateOnly(SelectedDate.Year, SelectedDate.Month, 1);
                // The month end is the first of the next month minus one day, which handles month
                // lengths and leap years: February 2024 gives 1 to 29.
                return (month, month.AddMonths(1).AddDays(-1));

            case StockPeriodMode.Year:
                return (new DateOnly(SelectedDate.Year, 1, 1), new DateOnly(SelectedDate.Year, 12, 31));

            default:
                return RangeFrom <= RangeTo
                    ? (RangeFrom, RangeTo)
                    : (RangeTo, RangeFrom);
        }
    }

    /// <summary>
    /// Reçoit <see cref="LanguageChangedMessage"/> et re-résout les textes
    /// localisés ; recharge le rapport si la vue est ouverte.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        ApplyTexts();
        // A stored refusal is translated again so the error appears in the new language, even when
        // the view is closed.
        if (_refusal is { } refusal)
        {
            ErrorMessage = StockText.ResolveError(_localization, refusal);
        }

        if (IsOpen)
        {
            // Ré-émet l'appel API.
            _ = LoadAsync();
        }
    }

    /// <summary>Refus du rapport de période.</summary>
    [LoggerMessage(EventId = 5041, Level = LogLevel.Warning, Message = "Rapport de période refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5042, Level = LogLevel.Information, Message = "Rapport de période chargé du {FromDate} au {ToDate}")]
    private partial void LogReportLoaded(DateOnly fromDate, DateOnly toDate);
}
