/*
 * WPF UserControl with a constructor that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class RemindersSettingsView : UserControl
{
    public RemindersSettingsView() => InitializeComponent();
}
