/*
 * WPF UserControl code-behind; construction does nothing except load its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class FreshStartDialog : UserControl
{
    public FreshStartDialog() => InitializeComponent();
}
