/*
 * Page that uses the view model passed to its constructor as its data context and forwards each
 * navigation-to and navigation-from call to that model's matching method.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Stock;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Stock;

public partial class StockView : Page, INavigationAware
{
    private readonly StockPageViewModel _viewModel;

    public StockView(StockPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // Assigning this before InitializeComponent lets bindings created while the markup loads
        // resolve against the view model immediately.
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
