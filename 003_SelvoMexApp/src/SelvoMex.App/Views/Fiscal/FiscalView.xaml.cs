/*
 * Fiscal navigation page that takes its view model by injection, rejects null, uses it as data
 * context and passes navigation calls on to it.
 */
using SelvoMex.App.ViewModels.Fiscal;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    public partial class FiscalView : System.Windows.Controls.Page, INavigationAware
    {
        private readonly FiscalPageViewModel _viewModel;

        public FiscalView(FiscalPageViewModel viewModel)
        {
            // A null view model fails here at construction, not later at first navigation.
            ArgumentNullException.ThrowIfNull(viewModel);
            _viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
        }

        public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();

        public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
    }
}
