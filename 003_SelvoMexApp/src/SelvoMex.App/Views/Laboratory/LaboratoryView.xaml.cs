using System.Windows.Controls;
using SelvoMex.App.ViewModels.WorkOrders;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Laboratory;

/// <summary>
/// Code-behind for <see cref="LaboratoryView"/>. Thin host that wires the
/// <see cref="INavigationAware"/> lifecycle hooks to <see cref="WorkOrdersPageViewModel"/>.
/// </summary>
public partial class LaboratoryView : System.Windows.Controls.Page, INavigationAware
{
    /// <summary>
    /// Kept so the navigation hooks reach the same instance that serves as DataContext.
    /// </summary>
    private readonly WorkOrdersPageViewModel _viewModel;

    public LaboratoryView(WorkOrdersPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // Assigned before InitializeComponent so bindings built from the XAML resolve against the
        // view model from their first evaluation.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Forwards page activation to the VM.
    /// </summary>
    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();

    /// <summary>Forwards page-leaving events to the VM.</summary>
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
