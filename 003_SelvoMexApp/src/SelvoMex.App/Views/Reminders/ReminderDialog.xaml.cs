/*
 * Code-behind for a user control whose layout lives entirely in its XAML file.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reminders;

public partial class ReminderDialog : UserControl
{
    public ReminderDialog()
    {
        InitializeComponent();
    }
}
