/*
 * Patients page bound to a view model passed into its constructor; unlike the detail page, it has
 * no navigation lifecycle hooks.
 */
using System.Windows;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Patients;

namespace SelvoMex.App.Views.Patients;

/// <summary>
/// Code-behind for <see cref="PatientsView"/>.
/// </summary>
public partial class PatientsView : System.Windows.Controls.Page
{
    public PatientsView(PatientsViewModel viewModel)
    {
        // Assigned before InitializeComponent, so bindings find the view model on first load.
        DataContext = viewModel;
        InitializeComponent();
    }
}
