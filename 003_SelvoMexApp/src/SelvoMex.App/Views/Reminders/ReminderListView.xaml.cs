/*
 * Code-behind for a XAML-defined user control; it only initializes the generated components.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reminders;

public partial class ReminderListView : UserControl
{
    public ReminderListView()
    {
        InitializeComponent();
    }
}
