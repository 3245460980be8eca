/*
 * Drives a single stock-item dialog that serves both to create an item and to edit an existing
 * one. OpenAsync resets every field, then either leaves a blank creation form or loads the item
 * through ReloadAsync. Loading, saving and toggling activation all pass the returned detail to
 * Apply, which switches the dialog to its saved state and refills fields, badges and movement
 * history. The movement commands call no API: they raise MovementRequested with the saved item's
 * id. API refusals are kept so that a language change can translate the error again, and that
 * change also relabels categories and reloads the shown item.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Fiche article du stock — modale unique création / fiche éditable.
/// Libellés et catégories localisés.
/// </summary>
public sealed partial class StockItemDialogViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IStockApiClient _stock;
    private readonly LocalizationService _localization;
    private readonly ILogger<StockItemDialogViewModel> _logger;

    /// <summary>
    /// Null means the dialog is creating an item. OpenAsync, SaveAsync and Apply set it, and
    /// RequestMovement and ToggleActiveAsync do nothing while it is null.
    /// </summary>
    private int? _stockItemId;
    /// <summary>
    /// Only compared with the number of loaded movements: at 200 or more the history is treated as
    /// possibly cut off and ApplyHistoryNotice shows a notice.
    /// </summary>
    private const int MovementHistoryLimit = 200;
    /// <summary>
    /// Last refusal from the API, kept so Receive can resolve its message in the new language.
    /// Reset clears it, and so does the start of each save or toggle.
    /// </summary>
    private ApiException? _refusal;

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial string TitleText { get; set; } = string.Empty;

    /// <summary>
    /// Apply sets this true and Reset sets it false. It gates the three movement commands and the
    /// activation toggle, and it makes BuildRequest send an initial quantity of zero.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCreation))]
    [NotifyCanExecuteChangedFor(nameof(MoveInCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveOutCommand))]
    [NotifyCanExecuteChangedFor(nameof(AdjustCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleActiveCommand))]
    public partial bool IsSaved { get; set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// Name and Unit both re-evaluate SaveCommand, because CanSave needs each of them to be
    /// non-blank.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial StockCategoryOption? SelectedCategory { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<StockCategoryOption> Categories { get; set; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string Unit { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveActionText))]
    public partial bool IsActive { get; set; } = true;

    /// <summary>
    /// Free text that BuildRequest parses. An empty or unparsable threshold is sent as 0, and Apply
    /// shows a threshold of 0 or less as empty text, so a blank field stays blank after a round
    /// trip.
    /// </summary>
    [ObservableProperty]
    public partial string AlertThreshold { get; set; } = string.Empty;

    [ObservableProperty]
    public partial DateOnly? ExpiryDate { get; set; }

    [ObservableProperty]
    public partial string UnitCost { get; set; } = string.Empty;

    /// <summary>
    /// Display only. It is built from the server's quantity and unit and is never sent back.
    /// </summary>
    [ObservableProperty]
    public partial string QuantityText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string InitialQuantity { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<StockBadge> Badges { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<StockMovementRow> Movements { get; set; } = new();

    [ObservableProperty]
    public partial bool IsHistoryEmpty { get; set; } = true;

    /// <summary>Mention de troncature de l'historique — absente sous le plafond.</summary>
    [ObservableProperty]
    public partial string HistoryNoticeText { get; set; } = string.Empty;

    public StockItemDialogViewModel(
        IStockApiClient stock,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<StockItemDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _stock = stock;
        _localization = localization;
        _logger = logger;

        // sentinelle « Toutes » exclue — la fiche n'en a pas besoin
        var categories = new ObservableCollection<StockCategoryOption>();
        foreach (var option in StockCategoryOption.CreateDefaults(localization).Skip(1))
        {
            categories.Add(option);
        }
        Categories = categories;
        // Preselects the first real category. Reset and Apply fall back to this same first entry.
        SelectedCategory = Categories[0];

        // The static lambda captures nothing, because the messenger passes the recipient back.
        // Each LanguageChangedMessage reaches Receive.
        messenger.Register<StockItemDialogViewModel, LanguageChangedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
    }

    /// <summary>Déclenche la fermeture de la boîte de dialogue portant la fiche.</summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Demande un mouvement de stock — émis une fois l'article enregistré, la
    /// modale du mouvement se branchant avec l'identifiant reçu.
    /// </summary>
    public event EventHandler<(int StockItemId, StockMovementType Type)>? MovementRequested;

    public int? StockItemId => _stockItemId;

    public bool IsCreation => !IsSaved;

    public string ActiveActionText =>
        _localization.GetString(IsActive ? "Stock_Action_Deactivate" : "Stock_Action_Activate");

    public async Task OpenAsync(int? stockItemId)
    {
        // Resetting first stops fields, history or a refusal left by the previously opened item
        // from showing under the new one.
        Reset();
        _stockItemId = stockItemId;
        // The dialog opens before loading, so it is already visible while IsBusy is set during the
        // fetch.
        IsOpen = true;

        if (stockItemId is null)
        {
            TitleText = _localization.GetString("Stock_Entry_CreateTitle");
            return;
        }

        TitleText = _localization.GetString("Stock_Entry_EditTitle");
        await ReloadAsync(stockItemId.Value);
    }

    public async Task ReloadAsync(int stockItemId)
    {
        IsBusy = true;
        try
        {
            var detail = await _stock.GetItemAsync(stockItemId);
            // On failure Apply is skipped, so the form keeps its earlier values and only
            // ErrorMessage changes.
            Apply(detail);
        }
        catch (ApiException ex)
        {
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            var request = BuildRequest();
            // With no id yet this creates the item, otherwise it updates it. Because the id is
            // then taken from the response, a second save in the same dialog updates the item
            // instead of creating a duplicate.
            var detail = _stockItemId is null
                ? await _stock.CreateItemAsync(request)
                : await _stock.UpdateItemAsync(_stockItemId.Value, request);

            _stockItemId = detail.Row.Id;
            Apply(detail);
            LogItemSaved(detail.Row.Id);

            // Raised only when the save succeeds. A refusal keeps the dialog open and shows the
            // error.
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSave() =>
        !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Unit);

    /// <summary>
    /// CanExecute reads IsSaved, and IsSaved raises the change notification for this command, so
    /// movements become available right after the first save.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSaved))]
    private void MoveIn() => RequestMovement(StockMovementType.In);

    [RelayCommand(CanExecute = nameof(IsSaved))]
    private void MoveOut() => RequestMovement(StockMovementType.Out);

    [RelayCommand(CanExecute = nameof(IsSaved))]
    private void Adjust() => RequestMovement(StockMovementType.Adjustment);

    private void RequestMovement(StockMovementType type)
    {
        // This check covers a call made while no id is set, even though the CanExecute gate
        // already depends on IsSaved.
        if (_stockItemId is int id)
        {
            MovementRequested?.Invoke(this, (id, type));
        }
    }

    [RelayCommand(CanExecute = nameof(IsSaved))]
    private async Task ToggleActiveAsync()
    {
        if (_stockItemId is not int id)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        _refusal = null;
        try
        {
            // Sends the opposite of the displayed state. Apply then takes IsActive from the
            // server's answer, so an active item sends false and the log below records false.
            var detail = await _stock.SetItemActiveAsync(id, !IsActive);
            Apply(detail);
            LogItemActivated(id, IsActive);
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            _refusal = ex;
            ErrorMessage = StockText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Construit la requête de sauvegarde — le stock initial n'existe qu'à la
    /// création ; en fiche il emprunte le circuit du mouvement et est envoyé à 0
    /// pour ne pas écraser le stock réel.
    /// </summary>
    private SaveStockItemRequest BuildRequest()
    {
        var alert = StockText.TryParseQuantity(AlertThreshold, out var parsedAlert)
            ? parsedAlert
            : 0d;
        var initial = StockText.TryParseQuantity(InitialQuantity, out var parsedInitial)
            ? parsedInitial
            : 0d;

        return new SaveStockItemRequest(
            Name: Name.Trim(),
            Category: SelectedCategory?.Category ?? StockItemCategory.Other,
            Unit: Unit.Trim(),
            AlertThreshold: alert,
            ExpiryDate: ExpiryDate,
            UnitCostCts: StockText.TryParseAmountCts(UnitCost, out var cost) ? cost : null,
            InitialQuantity: IsSaved ? 0d : initial);
    }

    private void Apply(StockItemDetailDto detail)
    {
        var row = detail.Row;

        // Setting IsSaved and the edit title here lets a first save, a reload and a toggle all
        // leave the dialog in the same edit state.
        _stockItemId = row.Id;
        IsSaved = true;
        TitleText = _localization.GetString("Stock_Entry_EditTitle");

        Name = row.Name;
        // If the server's category is not among the options, the first option is selected so the
        // picker never stays empty.
        SelectedCategory = Categories.FirstOrDefault(c => c.Category == row.Category)
            ?? Categories.FirstOrDefault();
        Unit = row.Unit;
        IsActive = row.IsActive;
        AlertThreshold = row.AlertThreshold > 0
            ? StockText.FormatQuantity(row.AlertThreshold)
            : string.Empty;
        ExpiryDate = row.ExpiryDate;
        UnitCost = row.UnitCostCts is long cost ? StockText.FormatAmount(cost) : string.Empty;

        // Joins the formatted quantity and the unit with a single space.
        QuantityText = StockText.FormatQuantity(row.Quantity) + " " + row.Unit;
        // Cleared because a saved item always sends an initial quantity of zero. Later stock
        // changes go through movements.
        InitialQuantity = string.Empty;

        // New collection instances replace the old ones, so the generated setters raise property
        // changes for bound views instead of the views tracking item-by-item edits.
        var badges = new ObservableCollection<StockBadge>();
        foreach (var badge in StockRow.From(_localization, row).Badges)
        {
            badges.Add(badge);
        }
        Badges = badges;

        var movements = new ObservableCollection<StockMovementRow>();
        // Badges and movement rows are built with localized text at this point, which is why a
        // language change reloads the item.
        foreach (var movement in detail.Movements.Select(
                     m => StockMovementRow.From(_localization, m)))
        {
            movements.Add(movement);
        }
        Movements = movements;
        IsHistoryEmpty = Movements.Count == 0;
        ApplyHistoryNotice();
    }

    /// <summary>
    /// Historique atteignant le plafond (LIMIT serveur) → mention de completude,
    /// pour ne pas laisser croire qu'il est exhaustif.
    /// </summary>
    private void ApplyHistoryNotice()
    {
        // For example, 200 loaded movements show the formatted "Stock_History_Truncated" text,
        // while 199 movements give an empty notice.
        HistoryNoticeText = Movements.Count >= MovementHistoryLimit
            ? _localization.GetFormattedString(
                "Stock_History_Truncated",
                StockText.FormatCount(MovementHistoryLimit))
            : string.Empty;
    }

    private void Reset()
    {
        _stockItemId = null;
        _refusal = null;
        IsSaved = false;
        ErrorMessage = null;
        Name = string.Empty;
        SelectedCategory = Categories.FirstOrDefault();
        Unit = string.Empty;
        IsActive = true;
        AlertThreshold = string.Empty;
        ExpiryDate = null;
        UnitCost = string.Empty;
        // An unsaved item shows a formatted zero without a unit, because no unit has been chosen
        // yet.
        QuantityText = StockText.FormatQuantity(0);
        InitialQuantity = string.Empty;
        Badges = new ObservableCollection<StockBadge>();
        Movements = new ObservableCollection<StockMovementRow>();
        IsHistoryEmpty = true;
    }

    public void Receive(LanguageChangedMessage message)
    {
        // Relabels the existing options in place, so SelectedCategory keeps pointing at the same
        // instance.
        foreach (var category in Categories)
        {
            category.ApplyLabels(_localization);
        }
        TitleText = _localization.GetString(
            IsSaved ? "Stock_Entry_EditTitle" : "Stock_Entry_CreateTitle");
        // Raised by hand because ActiveActionText depends on the language as well as on IsActive,
        // and IsActive has not changed.
        OnPropertyChanged(nameof(ActiveActionText));

        if (_refusal is not null)
        {
            ErrorMessage = StockText.ResolveError(_localization, _refusal);
        }

        if (_stockItemId is int id)
        {
            // Not awaited: ReloadAsync catches ApiException itself and records the outcome through
            // ErrorMessage and IsBusy.
            _ = ReloadAsync(id);
        }
    }

    /// <summary>
    /// Event ids 5021 to 5023 identify this dialog's log entries. The failure entry is a warning
    /// and the others are informational.
    /// </summary>
    [LoggerMessage(EventId = 5021, Level = LogLevel.Warning,
        Message = "Fiche article refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5022, Level = LogLevel.Information,
        Message = "Article {StockItemId} enregistré")]
    private partial void LogItemSaved(int stockItemId);

    [LoggerMessage(EventId = 5023, Level = LogLevel.Information,
        Message = "Article {StockItemId} actif = {IsActive}")]
    private partial void LogItemActivated(int stockItemId, bool isActive);
}
