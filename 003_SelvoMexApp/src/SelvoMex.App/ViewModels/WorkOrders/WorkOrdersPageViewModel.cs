namespace SelvoMex.App.ViewModels.WorkOrders;

using System.Threading.Tasks;

using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;

/// <summary>
/// Page state for the work orders (laboratory work) queue.
/// </summary>
/// <remarks>
/// Owns the list and the status filter, the single edit modal (<see cref="WorkOrderDialogViewModel"/>)
/// and the per-laboratory price drawer. Closing either overlay reloads the list, since the overlay may
/// have changed the data.
/// </remarks>
public sealed class WorkOrdersPageViewModel : ViewModelBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WorkOrdersPageViewModel"/> class.
    /// </summary>
    /// <param name="list">The work order list page state.</param>
    /// <param name="dialog">The create/edit modal state.</param>
    /// <param name="laboratories">The laboratory price drawer state.</param>
    public WorkOrdersPageViewModel(
        WorkOrderListViewModel list,
        WorkOrderDialogViewModel dialog,
        LaboratorySettingsViewModel laboratories)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(laboratories);
        this.List = list;
        this.Dialog = dialog;
        this.Laboratories = laboratories;

        // Both overlays share the single completion handler below, so closing either one reloads
        // the list.
        list.EditRequested += this.OnEditRequested;
        list.LaboratoriesRequested += this.OnLaboratoriesRequested;
        dialog.Completed += this.OnOverlayCompleted;
        laboratories.Completed += this.OnOverlayCompleted;
    }

    /// <summary>
    /// Gets the work order list page state.
    /// </summary>
    public WorkOrderListViewModel List { get; }

    /// <summary>
    /// Gets the create/edit modal state.
    /// </summary>
    public WorkOrderDialogViewModel Dialog { get; }

    /// <summary>
    /// Gets the laboratory price drawer state.
    /// </summary>
    public LaboratorySettingsViewModel Laboratories { get; }

    /// <inheritdoc />
    public override Task OnNavigatedToAsync()
    {
        // Navigation is forwarded only to the list. The dialog and the drawer get no navigation
        // calls from here.
        return this.List.OnNavigatedToAsync();
    }

    /// <inheritdoc />
    public override Task OnNavigatedFromAsync()
    {
        return this.List.OnNavigatedFromAsync();
    }

    private void OnEditRequested(object? sender, int? workOrderId)
    {
        // The open is started without awaiting because the event handler returns void. The id,
        // which may be null, is passed through unchanged.
        _ = this.Dialog.OpenAsync(workOrderId);
    }

    private void OnLaboratoriesRequested(object? sender, EventArgs e)
    {
        _ = this.Laboratories.OpenAsync();
    }

    private void OnOverlayCompleted(object? sender, EventArgs e)
    {
        // The reload runs on every overlay completion, whether or not the overlay changed
        // anything.
        this.List.RefreshCommand.Execute(parameter: null);
    }
}
