using System.Windows.Controls;
using SelvoMex.App.ViewModels.Prescriptions;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Prescriptions;

public partial class PrescriptionsView : System.Windows.Controls.Page, INavigationAware
{
    /// <summary>
    /// Kept so the navigation hooks reach the same instance that serves as DataContext.
    /// </summary>
    private readonly PrescriptionsViewModel _viewModel;

    public PrescriptionsView(PrescriptionsViewModel viewModel)
    {
        _viewModel = viewModel;
        // Assigned before InitializeComponent so bindings built from the XAML resolve against the
        // view model from their first evaluation.
        DataContext = viewModel;
        InitializeComponent();
    }

    /// <summary>
    /// Forwards page activation to the view model.
    /// </summary>
    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();

    /// <summary>
    /// Forwards page-leaving events to the view model.
    /// </summary>
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
