/*
 * Navigation page that binds to an injected view model and passes each navigation event to that
 * view model.
 */
using SelvoMex.App.ViewModels.Reminders;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Reminders;

public partial class RemindersView : Page, INavigationAware
{
    private readonly RemindersPageViewModel _viewModel;

    public RemindersView(RemindersPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // DataContext is set before InitializeComponent so that bindings resolve against the view
        // model as soon as the XAML loads.
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
