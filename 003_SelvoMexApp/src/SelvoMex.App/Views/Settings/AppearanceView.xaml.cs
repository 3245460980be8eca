/*
 * WPF UserControl whose expression-bodied constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class AppearanceView : UserControl
{
    public AppearanceView() => InitializeComponent();
}
