/*
 * WPF UserControl code-behind whose constructor only loads the paired XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class DentalActDialog : UserControl
{
    public DentalActDialog() => InitializeComponent();
}
