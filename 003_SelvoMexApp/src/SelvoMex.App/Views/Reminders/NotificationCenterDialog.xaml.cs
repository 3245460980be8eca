/*
 * Code-behind for a XAML-defined user control; the constructor only builds the markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reminders;

public partial class NotificationCenterDialog : UserControl
{
    public NotificationCenterDialog()
    {
        InitializeComponent();
    }
}
