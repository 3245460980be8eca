/*
 * Dashboard page whose XAML binds to the injected view model, which is set as its data context
 * first.
 */
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Dashboard;

namespace SelvoMex.App.Views.Dashboard;

public partial class DashboardView : Page
{
    public DashboardView(DashboardViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }
}
