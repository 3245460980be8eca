/*
 * Shows one month's fiscal expense journal and the fixed-asset register, fetching both through the
 * fiscal API client and turning the returned DTOs into display rows and formatted text. Navigation
 * loads the journal and then the assets, while the month commands change Year and Month and reload
 * only the journal. The last fetched journal and asset list are kept so that a language change can
 * rebuild every label without another call. Asset changes go through the hosted dialog, whose
 * Saved event reloads the assets. Load failures from either fetch share ErrorText and log a
 * warning.
 */
using System.Collections.ObjectModel;
using System.Globalization;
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
/// View model of the declaration-support view: the monthly expense journal
/// and the fixed-asset register. The journal is read-only here; corrections
/// are made from the Expenses view.
/// </summary>
public sealed partial class FiscalExpensesViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly IMessenger _messenger;
    private readonly LocalizationService _localization;
    private readonly ILogger<FiscalExpensesViewModel> _logger;
    /// <summary>
    /// Null until the first successful load. A failed reload leaves the previous journal here, so
    /// Receive can still redraw it.
    /// </summary>
    private FiscalExpenseJournalDto? _journal;
    /// <summary>
    /// Starts empty, so a language change before any load just leaves the asset list empty and sets
    /// HasNoAssets.
    /// </summary>
    private IReadOnlyList<FixedAssetDto> _assets = Array.Empty<FixedAssetDto>();

    public FiscalExpensesViewModel(
        IFiscalApiClient fiscal,
        FixedAssetDialogViewModel assetDialog,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalExpensesViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(assetDialog);
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        AssetDialog = assetDialog;
        _localization = localization;
        _messenger = messenger;
        _logger = logger;
        // The view starts on the clock's current month, but nothing is fetched until
        // OnNavigatedToAsync runs.
        var today = clock.Today;
        Year = today.Year;
        Month = today.Month;
        // The reload task is discarded. LoadAssetsAsync catches ApiException itself, so those
        // failures show in ErrorText.
        assetDialog.Saved += (_, _) => _ = LoadAssetsAsync();
        // The static lambda gets the recipient as its first argument, so it captures nothing.
        messenger.Register<FiscalExpensesViewModel, LanguageChangedMessage>(
            this, static (r, m) => r.Receive(m));
    }

    /// <summary>The asset add/edit/dispose window, hosted by the view.</summary>
    public FixedAssetDialogViewModel AssetDialog { get; }

    [ObservableProperty]
    public partial int Year { get; set; }

    [ObservableProperty]
    public partial int Month { get; set; }

    [ObservableProperty]
    public partial string MonthTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsLocked { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<FiscalExpenseRow> Rows { get; set; } = [];

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<FiscalTotalRow> CategoryTotals { get; set; } = [];

    [ObservableProperty]
    public partial string TotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string VatText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<FixedAssetRow> Assets { get; set; } = [];

    [ObservableProperty]
    public partial bool HasNoAssets { get; set; }

    [ObservableProperty]
    public partial string ErrorText { get; set; } = string.Empty;

    public override async Task OnNavigatedToAsync()
    {
        // LoadJournalAsync clears ErrorText before the asset load starts, so an asset failure
        // shown after it is not wiped by the journal load.
        await LoadJournalAsync();
        await LoadAssetsAsync();
    }

    /// <inheritdoc />
    public void Receive(LanguageChangedMessage message)
    {
        // Redraws from cached data: the month title follows CurrentCulture and the category labels
        // follow the active language.
        if (_journal is not null)
        {
            ApplyJournal(_journal);
        }

        ApplyAssets(_assets);
    }

    [RelayCommand]
    private Task PreviousMonthAsync() => ShiftAsync(-1);

    [RelayCommand]
    private Task NextMonthAsync() => ShiftAsync(1);

    [RelayCommand]
    private void OpenExpenses()
        => _messenger.Send(new FiscalNavigationMessage(FiscalTarget.Expenses));

    [RelayCommand]
    private void CreateAsset() => AssetDialog.OpenForCreate();

    [RelayCommand]
    private void EditAsset(FixedAssetRow? row)
    {
        // A null parameter or a row that cannot be edited does not open the dialog.
        if (row is not null && row.CanEdit)
        {
            AssetDialog.OpenForEdit(row.Dto);
        }
    }

    [RelayCommand]
    private void DisposeAsset(FixedAssetRow? row)
    {
        if (row is not null && !row.IsDisposed)
        {
            AssetDialog.OpenForDisposal(row.Dto);
        }
    }

    private async Task ShiftAsync(int direction)
    {
        // Anchoring on day 1 lets AddMonths roll over the year. For example, month 1 with
        // direction -1 gives month 12 of the previous year.
        var target = new DateOnly(Year, Month, 1).AddMonths(direction);
        Year = target.Year;
        Month = target.Month;
        await LoadJournalAsync();
    }

    private async Task LoadJournalAsync()
    {
        // Only journal loads toggle IsBusy; asset loads do not.
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            _journal = await _fiscal.GetExpenseJournalAsync(Year, Month);
            // Only ApiException is caught below; any other exception propagates to the awaiting
            // command or navigation.
            ApplyJournal(_journal);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogLoadFailed(Year, Month, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAssetsAsync()
    {
        try
        {
            _assets = await _fiscal.GetAssetsAsync();
            ApplyAssets(_assets);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // Logs the currently selected Year and Month, although the asset list is not fetched
            // per month.
            LogLoadFailed(Year, Month, ex.ErrorCode);
        }
    }

    private void ApplyJournal(FiscalExpenseJournalDto journal)
    {
        // The title uses the journal's own Year and Month, so it names the month the API returned.
        var monthAnchor = new DateOnly(journal.Year, journal.Month, 1);
        MonthTitle = monthAnchor.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        IsLocked = journal.IsLocked;
        IsEmpty = journal.Rows.Count == 0;
        // Rows and CategoryTotals are replaced with new collections, whereas Assets is cleared and
        // refilled in place.
        Rows = new ObservableCollection<FiscalExpenseRow>(
            journal.Rows.Select(r => FiscalExpenseRow.From(r, _localization)));
        CategoryTotals = new ObservableCollection<FiscalTotalRow>(
            journal.CategoryTotals.Select(t =>
            {
                // Chooses between the French and Arabic labels, and the flow direction is then
                // derived from the chosen text.
                var label = FiscalExpenseRow.PickCategory(t.LabelFr, t.LabelAr, _localization);
                return new FiscalTotalRow(
                    label,
                    BidiText.ResolveFlowDirection(label),
                    MoneyFormat.FromCentimes(t.AmountTtcCts),
                    t.LineCount.ToString("N0", CultureInfo.CurrentCulture));
            }));
        // The total and the deductible VAT share the "Common_AmountDa" resource format.
        TotalText = _localization.GetFormattedString(
            "Common_AmountDa", MoneyFormat.FromCentimes(journal.TotalTtcCts));
        VatText = _localization.GetFormattedString(
            "Common_AmountDa", MoneyFormat.FromCentimes(journal.VatDeductibleCts));
    }

    private void ApplyAssets(IReadOnlyList<FixedAssetDto> dtos)
    {
        Assets.Clear();
        foreach (var dto in dtos)
        {
            Assets.Add(FixedAssetRow.From(dto, _localization));
        }

        // Computed after the refill, so it reflects the rows actually added.
        HasNoAssets = Assets.Count == 0;
    }

    /// <summary>
    /// Year, Month and ErrorCode in the template are bound to the method parameters by name.
    /// </summary>
    [LoggerMessage(EventId = 6523, Level = LogLevel.Warning,
        Message = "Chargement de la vue fiscale des dépenses {Year}-{Month} refusé ({ErrorCode})")]
    private partial void LogLoadFailed(int year, int month, string errorCode);
}
