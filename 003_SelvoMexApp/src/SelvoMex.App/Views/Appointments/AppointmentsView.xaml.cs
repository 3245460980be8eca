/*
 * Navigation page for the agenda: it uses the injected view model as its binding source, which is
 * set before the XAML loads, and passes both navigation callbacks straight to that view model.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Appointments;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Appointments;

public partial class AppointmentsView : Page, INavigationAware
{
    private readonly AgendaViewModel _viewModel;

    public AppointmentsView(AgendaViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
