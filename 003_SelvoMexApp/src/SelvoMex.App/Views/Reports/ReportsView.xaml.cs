/*
 * Navigation page that binds to an injected view model and forwards navigation events to that view
 * model.
 */
using SelvoMex.App.ViewModels.Reports;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class ReportsView : Page, INavigationAware
{
    private readonly ReportsPageViewModel _viewModel;

    public ReportsView(ReportsPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // DataContext is assigned before InitializeComponent so that XAML bindings find the view
        // model when they are first created.
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
