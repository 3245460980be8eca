/*
 * Page that binds to the view model passed to its constructor and hands the navigation framework's
 * arrive and leave callbacks on to that model.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Sms;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Sms;

public partial class SmsView : Page, INavigationAware
{
    private readonly SmsPageViewModel _viewModel;

    public SmsView(SmsPageViewModel viewModel)
    {
        _viewModel = viewModel;
        // This is set before InitializeComponent, so markup bindings find the view model from the
        // start.
        DataContext = viewModel;
        InitializeComponent();
    }

    public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();
    public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
}
