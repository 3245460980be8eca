/*
 * Loads one month's revenue journal from the fiscal API and turns it into bindable day rows,
 * per-method totals and formatted texts. Year and Month start at the clock's current month. The
 * month-shift commands, navigation and the closure and manual-entry dialogs all go through
 * LoadAsync. The last DTO is kept so that a language change can reformat labels without calling
 * the API again. An ApiException during a load becomes a localized ErrorText and a warning log
 * entry, and IsBusy is set for the duration of each load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using Wpf.Ui;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.App.ViewModels.Revenues;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Journal de recette mensuel : grille jour × moyen, totaux par moyen,
/// impression, clôture administrative et saisie de recette encaissée par le cabinet.
/// </summary>
public sealed partial class FiscalRevenueJournalViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<FiscalRevenueJournalViewModel> _logger;
    /// <summary>
    /// Holds the journal from the last successful load and stays null until then. Receive reuses it
    /// to reformat the screen.
    /// </summary>
    private FiscalRevenueJournalDto? _journal;

    public FiscalRevenueJournalViewModel(
        IFiscalApiClient fiscal,
        MonthClosureDialogViewModel closureDialog,
        ManualEntryDialogViewModel manualEntry,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalRevenueJournalViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(closureDialog);
        ArgumentNullException.ThrowIfNull(manualEntry);
        _fiscal = fiscal;
        ClosureDialog = closureDialog;
        ManualEntry = manualEntry;
        PrintPreview = printPreview;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        var today = clock.Today;
        Year = today.Year;
        Month = today.Month;

        // Reloads after the closure dialog closes so that IsLocked and IsClosable show the month's
        // new state. The call is started without being awaited.
        closureDialog.Closed += (_, _) => _ = LoadAsync();
        manualEntry.Completed += (_, _) => _ = LoadAsync();
        // Sends each LanguageChangedMessage to Receive. The static lambda gets the recipient as a
        // parameter instead of capturing this.
        messenger.Register<FiscalRevenueJournalViewModel, LanguageChangedMessage>(this,
            static (r, m) => r.Receive(m));
    }

    #region Properties

    public MonthClosureDialogViewModel ClosureDialog { get; }
    public ManualEntryDialogViewModel ManualEntry { get; }
    public PrintPreviewViewModel PrintPreview { get; }

    [ObservableProperty]
    private int year;

    [ObservableProperty]
    private int month;

    [ObservableProperty]
    private string monthTitle = string.Empty;

    [ObservableProperty]
    private bool isLocked;

    [ObservableProperty]
    private bool isClosable;

    [ObservableProperty]
    private bool isEmpty;

    [ObservableProperty]
    private ObservableCollection<FiscalRevenueRow> rows = [];

    [ObservableProperty]
    private ObservableCollection<FiscalTotalRow> methodTotals = [];

    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string lineCountText = string.Empty;

    [ObservableProperty]
    private string errorText = string.Empty;

    #endregion

    #region Navigation & langues

    public override Task OnNavigatedToAsync() => LoadAsync();

    public void Receive(LanguageChangedMessage message)
    {
        // Nothing has been loaded yet, so there is nothing to reformat and the message is ignored.
        if (_journal is { } journal)
        {
            Apply(journal);
        }
    }

    #endregion

    #region Commands

    [RelayCommand]
    private Task PreviousMonthAsync() => ShiftAsync(-1);

    [RelayCommand]
    private Task NextMonthAsync() => ShiftAsync(1);

    [RelayCommand]
    private Task OpenClosureAsync() => ClosureDialog.OpenAsync(Year, Month);

    [RelayCommand]
    private void OpenManualEntry() => ManualEntry.Open();

    [RelayCommand]
    private async Task PrintLedgerAsync()
    {
        // Only From is set, to the first day of the shown month. The other bounds stay null, and
        // the document id passed below is 0.
        var parameters = new DocumentParametersDto(
            StartTime: null,
            EndTime: null,
            From: new DateOnly(Year, Month, 1),
            To: null);
        await PrintPreview.OpenForEmissionAsync(DocumentType.LedgerBook, 0, parameters);
    }

    #endregion

    #region Chargement

    private async Task ShiftAsync(int direction)
    {
        // AddMonths handles the year boundary. For example, Month 1 with direction -1 gives Month
        // 12 of Year - 1, and Month 12 with +1 gives Month 1 of Year + 1.
        var shifted = new DateOnly(Year, Month, 1).AddMonths(direction);
        Year = shifted.Year;
        Month = shifted.Month;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        // Clears any earlier error before each attempt. If the call fails, _journal and the
        // displayed rows keep their previous values.
        ErrorText = string.Empty;
        try
        {
            _journal = await _fiscal.GetRevenueJournalAsync(Year, Month);
            Apply(_journal);
        }
        catch (ApiException exception)
        {
            ErrorText = _localization.Describe(exception);
            LogLoadFailed(Year, Month, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Apply(FiscalRevenueJournalDto journal)
    {
        // The title comes from the returned journal's own year and month rather than from the Year
        // and Month properties.
        var first = new DateOnly(journal.Year, journal.Month, 1);
        MonthTitle = first.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        IsLocked = journal.IsLocked;
        IsClosable = journal.IsClosable;
        IsEmpty = journal.Rows.Count == 0;

        // Whole new collections replace the old ones, so each binding sees a single property
        // change per load.
        Rows = new ObservableCollection<FiscalRevenueRow>(journal.Rows.Select(r => FiscalRevenueRow.From(r, _localization)));
        // The method label is formatted twice, once for display and once to choose its flow
        // direction. Amounts are stored in centimes and converted by MoneyFormat. N0 groups the
        // line counts by the current culture, so 1234 becomes "1,234" under en-US.
        MethodTotals = new ObservableCollection<FiscalTotalRow>(journal.MethodTotals.Select(t =>
            new FiscalTotalRow(
                PaymentText.FormatMethod(_localization, t.Method),
                BidiText.ResolveFlowDirection(PaymentText.FormatMethod(_localization, t.Method)),
                MoneyFormat.FromCentimes(t.AmountCts),
                t.LineCount.ToString("N0", CultureInfo.CurrentCulture))));
        // The grand total comes from journal.TotalCts and is not summed from MethodTotals.
        TotalText = _localization.GetFormattedString("Common_AmountDa", MoneyFormat.FromCentimes(journal.TotalCts));
        LineCountText = _localization.GetFormattedString("Fiscal_Journal_LineCount", journal.Rows.Count);
    }

    #endregion

    #region Logs

    /// <summary>
    /// Source-generated warning with event id 6520, recording the requested year, month and the API
    /// error code.
    /// </summary>
    [LoggerMessage(EventId = 6520, Level = LogLevel.Warning,
        Message = "Chargement du journal fiscal {Year}-{Month} refusé ({ErrorCode})")]
    private partial void LogLoadFailed(int year, int month, string errorCode);

    #endregion
}
