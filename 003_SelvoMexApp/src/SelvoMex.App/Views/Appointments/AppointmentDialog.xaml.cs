/*
 * Code-behind for the appointment dialog control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Appointments;

public partial class AppointmentDialog : UserControl
{
    public AppointmentDialog()
    {
        InitializeComponent();
    }
}
