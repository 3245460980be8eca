/*
 * Expenses navigation page that uses the injected view model as its data context and passes the
 * navigated-to and navigated-from calls on to it.
 */
using Wpf.Ui.Abstractions.Controls;
using SelvoMex.App.ViewModels.Expenses;

namespace SelvoMex.App.Views.Expenses
{
    public partial class ExpensesView : System.Windows.Controls.Page, INavigationAware
    {
        private readonly ExpensesPageViewModel _viewModel;

        public ExpensesView(ExpensesPageViewModel viewModel)
        {
            _viewModel = viewModel;
            // The data context is set before the markup loads, so bindings resolve against the
            // view model from the start.
            DataContext = viewModel;
            InitializeComponent();
        }

        /// <inheritdoc />
        public Task OnNavigatedToAsync() => _viewModel.OnNavigatedToAsync();

        /// <inheritdoc />
        public Task OnNavigatedFromAsync() => _viewModel.OnNavigatedFromAsync();
    }
}
