/*
 * Login window whose data comes from a view model passed into its constructor; all layout is in
 * XAML.
 */
using System.Windows;
using SelvoMex.App.ViewModels.Login;

namespace SelvoMex.App.Views.Login;

/// <summary>
/// Code-behind for <see cref="LoginWindow"/>.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        // Assigned before InitializeComponent, so the markup's bindings see the view model from
        // the start.
        DataContext = viewModel;
        InitializeComponent();
    }
}
