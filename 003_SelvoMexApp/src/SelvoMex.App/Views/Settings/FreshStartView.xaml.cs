/*
 * WPF UserControl whose only behaviour is loading its XAML via InitializeComponent.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class FreshStartView : UserControl
{
    public FreshStartView() => InitializeComponent();
}
