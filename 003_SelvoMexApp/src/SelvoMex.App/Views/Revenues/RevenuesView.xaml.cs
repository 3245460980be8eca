/*
 * Navigation page that binds to an injected view model and passes each navigation event on to that
 * view model.
 */
using SelvoMex.App.ViewModels.Revenues;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Revenues;

public partial class RevenuesView : Page, INavigationAware
{
    private readonly RevenuesPageViewModel _viewModel;

    public RevenuesView(RevenuesPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // DataContext is set before InitializeComponent so that bindings resolve against the view
        // model while the XAML loads.
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
