/*
 * Loads a filtered stock list from the API and exposes rows, a valuation header and a count footer
 * for binding. Navigation, refresh, each filter change (search, category, inactive toggle, status
 * chip) and four messenger notifications all go through LoadAsync, which runs one load at a time
 * and replays it once if something changed meanwhile. Write commands are gated by CanWrite, read
 * once from the session for module M10. They never act on the stock themselves; they raise events
 * the shell handles. A failed load keeps its ApiException so the error text can be translated
 * again after a language change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using Microsoft.Extensions.Logging;

using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

namespace SelvoMex.App.ViewModels.Stock;

public sealed partial class StockListViewModel
    : ViewModelBase,
      IRecipient<LanguageChangedMessage>,
      IRecipient<StockChanged>,
      IRecipient<StockLow>,
      IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Module code used to ask the session for this screen's access level.
    /// </summary>
    private const string StockModule = "M10";

    private readonly IStockApiClient _stock;
    private readonly LocalizationService _localization;
    private readonly ILogger<StockListViewModel> _logger;

    /// <summary>
    /// Holds the enum default until a chip is chosen. Only SelectFilterAsync sets it, and it starts
    /// the reload itself because this field raises no change notification.
    /// </summary>
    private StockAlertFilter _selectedFilter;
    /// <summary>
    /// Together with _isLoadQueued, this merges overlapping load requests: any number of calls
    /// during a running load set the queue flag once, giving exactly one extra pass.
    /// </summary>
    private bool _isLoadInFlight;
    private bool _isLoadQueued;
    /// <summary>
    /// Last refusal from the API, cleared when a load starts. Receive(LanguageChangedMessage) uses
    /// it to rebuild ErrorMessage in the new language.
    /// </summary>
    private ApiException? _refusal;

    /// <summary>
    /// Edit and move commands fall back to this row when no parameter is given, so their CanExecute
    /// must be re-evaluated when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditItemCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickInCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickOutCommand))]
    private StockRow? selectedRow;

    [ObservableProperty] private ObservableCollection<StockRow> rows = [];
    [ObservableProperty] private ObservableCollection<StockFilterChip> statusFilters = [];
    [ObservableProperty] private ObservableCollection<StockCategoryOption> categories = [];
    [ObservableProperty] private StockCategoryOption? selectedCategory;
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private bool includeInactive;
    [ObservableProperty] private string valuationText = string.Empty;
    [ObservableProperty] private bool hasAlert;
    /// <summary>
    /// HasUnvalued is derived from this text's length, so it is notified along with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasUnvalued))] private string unvaluedText = string.Empty;
    [ObservableProperty] private string footerText = string.Empty;
    [ObservableProperty] private bool isEmpty = true;

    /// <summary>Décide la consultation ou la régularisation d'un article.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewItemCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditItemCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenStockTakeCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickInCommand))]
    [NotifyCanExecuteChangedFor(nameof(QuickOutCommand))]
    private bool canWrite;

    [ObservableProperty] private string? errorMessage;

    public StockListViewModel(
        IStockApiClient stock,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<StockListViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _stock = stock;
        _localization = localization;
        _logger = logger;

        StatusFilters = [.. StockFilterChip.CreateDefaults(localization)];
        Categories = [.. StockCategoryOption.CreateDefaults(localization)];
        // Assigns the field rather than the property, so OnSelectedCategoryChanged does not run
        // and the constructor starts no load; the first entry of the defaults is the initial
        // choice.
        selectedCategory = Categories[0];

        // Only AccessLevel.Write enables writing. The session is not kept, so this value is fixed
        // for the view model's lifetime.
        CanWrite = session.GetAccessLevel(StockModule) == AccessLevel.Write;

        messenger.Register<LanguageChangedMessage>(this);
        messenger.Register<StockChanged>(this);
        messenger.Register<StockLow>(this);
        messenger.Register<RealtimeReconnectedMessage>(this);
    }

    /// <summary>Le shell ouvre le catalogue ; <c>null</c> crée un article.</summary>
    public event EventHandler<int?>? EditRequested;

    /// <summary>Le shell ouvre la sortie ou la réception.</summary>
    public event EventHandler<(int Id, StockMovementType Type)>? MovementRequested;

    /// <summary>Le shell lance l'inventaire.</summary>
    public event EventHandler? StockTakeRequested;

    /// <summary>Le shell ouvre la valorisation.</summary>
    public event EventHandler? ReportRequested;

    /// <summary>
    /// Empty text means nothing is unvalued; see ApplyHeader.
    /// </summary>
    public bool HasUnvalued => UnvaluedText.Length > 0;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// These handlers start loads without awaiting them. LoadAsync catches ApiException itself, and
    /// each keystroke in the search box is merged by the queue flag.
    /// </summary>
    partial void OnSelectedCategoryChanged(StockCategoryOption? value) => _ = LoadAsync();

    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    partial void OnIncludeInactiveChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task SelectFilterAsync(StockFilterChip? chip)
    {
        // A missing command parameter leaves the filter and the chip states unchanged.
        if (chip is null)
        {
            return Task.CompletedTask;
        }

        _selectedFilter = chip.Filter;
        foreach (var item in StatusFilters)
        {
            // Reference comparison leaves exactly one chip selected: the one clicked.
            item.IsSelected = ReferenceEquals(item, chip);
        }

        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void NewItem()
        => EditRequested?.Invoke(this, null);

    [RelayCommand(CanExecute = nameof(CanEditItem))]
    private void EditItem(StockRow? row)
    {
        // A row passed from a per-row button takes precedence over the grid selection.
        var target = row ?? SelectedRow;
        if (target is not null)
        {
            EditRequested?.Invoke(this, target.Id);
        }
    }

    /// <summary>
    /// Applies the same target rule as EditItem, so the command is disabled whenever EditItem would
    /// do nothing.
    /// </summary>
    private bool CanEditItem(StockRow? row)
        => CanWrite && (row ?? SelectedRow) is not null;

    [RelayCommand(CanExecute = nameof(CanMove))]
    private void QuickIn(StockRow? row)
        => RequestMovement(row, StockMovementType.In);

    [RelayCommand(CanExecute = nameof(CanMove))]
    private void QuickOut(StockRow? row)
        => RequestMovement(row, StockMovementType.Out);

    private bool CanMove(StockRow? row)
    {
        if (!CanWrite)
        {
            return false;
        }

        // Inactive articles cannot receive stock movements.
        var target = row ?? SelectedRow;
        return target is not null && target.IsActive;
    }

    private void RequestMovement(StockRow? row, StockMovementType type)
    {
        var target = row ?? SelectedRow;
        if (target is not null)
        {
            MovementRequested?.Invoke(this, (target.Id, type));
        }
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void OpenStockTake()
        => StockTakeRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenReport()
        => ReportRequested?.Invoke(this, EventArgs.Empty);

    private async Task LoadAsync()
    {
        if (_isLoadInFlight)
        {
            // Un changement reçu pendant que la charge tourne est rejoué à la suite,
            // pour lire des données reçues après le début de la lecture.
            _isLoadQueued = true;
            return;
        }

        // Busy state and error reset happen only when a load is first entered; queued passes run
        // inside the same busy period.
        _isLoadInFlight = true;
        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;

        try
        {
            // For example, load A is running and two changes arrive: the flag is set once. After
            // A, the loop clears the flag and runs B with the filters as they stand. If nothing
            // arrives during B, it stops, making two API calls instead of three.
            do
            {
                _isLoadQueued = false;
                await LoadListAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // Rows, header and footer from the last successful load stay on screen; only the error
            // text changes.
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            // Cleared in finally so a later call can start a new load even after a failure.
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadListAsync()
    {
        // A blank or whitespace-only search is sent as null, meaning no text filter.
        var search = SearchText.Trim();
        var list = await _stock.GetListAsync(
            search.Length == 0 ? null : search,
            SelectedCategory?.Category,
            _selectedFilter,
            IncludeInactive);

        // Every row is rebuilt, so the selection is restored by Id. If the article is gone,
        // SelectedRow becomes null and the edit and move commands disable.
        var selectedId = SelectedRow?.Id;

        // Replaces the whole collection, so bindings see one property change instead of per-item
        // events.
        Rows = [.. list.Rows.Select(row => StockRow.From(_localization, row))];
        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId);
        IsEmpty = Rows.Count == 0;

        ApplyHeader(list);
        ApplyFooter(list);
    }

    private void ApplyHeader(StockListDto list)
    {
        ValuationText = StockText.FormatAmountDa(_localization, list.ValuationCts);
        // A zero count yields empty text, which makes HasUnvalued false.
        UnvaluedText = list.UnvaluedCount == 0
            ? string.Empty
            : _localization.GetFormattedString(
                "Stock_Valuation_Unvalued", StockText.FormatCount(list.UnvaluedCount));
    }

    private void ApplyFooter(StockListDto list)
    {
        HasAlert = list.AlertCount > 0;
        // For example, TotalCount 120 with AlertCount 3 uses Stock_Footer_Alert with "120" and
        // "3"; with AlertCount 0 it uses Stock_Footer with "120" only.
        FooterText = list.AlertCount == 0
            ? _localization.GetFormattedString("Stock_Footer", StockText.FormatCount(list.TotalCount))
            : _localization.GetFormattedString(
                "Stock_Footer_Alert", StockText.FormatCount(list.TotalCount), StockText.FormatCount(list.AlertCount));
    }

    /// <summary>
    /// Relabels chips and categories in place, so the current selections survive. The reload then
    /// rebuilds the row texts that StockRow.From produced in the old language.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        foreach (var chip in StatusFilters)
        {
            chip.ApplyLabels(_localization);
        }

        foreach (var category in Categories)
        {
            category.ApplyLabels(_localization);
        }

        var refusal = _refusal;
        if (refusal is not null)
        {
            ErrorMessage = StockText.ResolveError(_localization, refusal);
        }

        _ = LoadAsync();
    }

    /// <summary>
    /// Each of these notifications just reloads the list with the current filters.
    /// </summary>
    public void Receive(StockChanged message) => _ = LoadAsync();

    public void Receive(StockLow message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The payload is only logged; the rows reflect the low quantity through the reload that
        // follows.
        LogStockLowReceived(message.StockItemId, message.Quantity, message.AlertThreshold);
        _ = LoadAsync();
    }

    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();

    /// <summary>
    /// Source-generated logging methods; event ids 5001 and 5002 identify the two entries.
    /// </summary>
    [LoggerMessage(EventId = 5001, Level = LogLevel.Warning,
        Message = "Appel M10 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5002, Level = LogLevel.Information,
        Message = "Article {StockItemId} signalé sous son seuil : {Quantity} ≤ {Threshold}")]
    private partial void LogStockLowReceived(int stockItemId, double quantity, double threshold);
}
