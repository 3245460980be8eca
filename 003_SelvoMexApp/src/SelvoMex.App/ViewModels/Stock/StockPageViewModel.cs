/*
 * Runs the stock page by holding five child view models and linking their events, so the list and
 * the item dialog can open the matching dialog, wizard or report. Navigation is passed on only to
 * the list. When the item dialog or stock-take wizard completes, the list refreshes; when a
 * movement completes, the list refreshes and the item dialog may also reload.
 */
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Stock;

public sealed class StockPageViewModel : ViewModelBase
{
    public StockPageViewModel(
        StockListViewModel list,
        StockItemDialogViewModel item,
        StockMovementDialogViewModel movement,
        StockTakeWizardViewModel stockTake,
        StockReportViewModel report)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(movement);
        ArgumentNullException.ThrowIfNull(stockTake);
        ArgumentNullException.ThrowIfNull(report);

        List = list;
        Item = item;
        Movement = movement;
        StockTake = stockTake;
        Report = report;

        list.EditRequested += OnEditRequested;
        list.MovementRequested += OnMovementRequested;
        list.StockTakeRequested += OnStockTakeRequested;
        list.ReportRequested += OnReportRequested;
        // The item dialog can request a movement too, and it shares the list's handler.
        item.MovementRequested += OnMovementRequested;
        item.Completed += OnOverlayCompleted;
        movement.Completed += OnMovementCompleted;
        stockTake.Completed += OnOverlayCompleted;
    }

    public StockListViewModel List { get; }

    public StockItemDialogViewModel Item { get; }

    public StockMovementDialogViewModel Movement { get; }

    public StockTakeWizardViewModel StockTake { get; }

    public StockReportViewModel Report { get; }

    /// <summary>
    /// Only the list is told about navigation; the dialogs, wizard and report are not.
    /// </summary>
    public override Task OnNavigatedToAsync() => List.OnNavigatedToAsync();

    public override Task OnNavigatedFromAsync() => List.OnNavigatedFromAsync();

    private void OnEditRequested(object? sender, int? stockItemId) => Item.OpenAsync(stockItemId);

    private void OnMovementRequested(object? sender, (int StockItemId, StockMovementType Type) request) =>
        Movement.OpenAsync(request.StockItemId, request.Type);

    private void OnStockTakeRequested(object? sender, EventArgs e) => StockTake.OpenAsync();

    private void OnReportRequested(object? sender, EventArgs e) => Report.OpenAsync();

    private void OnOverlayCompleted(object? sender, EventArgs e) => List.RefreshCommand.Execute(null);

    private void OnMovementCompleted(object? sender, int stockItemId)
    {
        List.RefreshCommand.Execute(null);
        // The dialog reloads only if it is open on the moved item, so a movement on another item
        // leaves its contents unchanged.
        if (Item.IsOpen && Item.StockItemId == stockItemId)
            Item.ReloadAsync(stockItemId);
    }
}
