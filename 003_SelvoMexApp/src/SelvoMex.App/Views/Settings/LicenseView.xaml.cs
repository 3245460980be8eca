/*
 * WPF UserControl code-behind; the constructor just loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class LicenseView : UserControl
{
    public LicenseView() => InitializeComponent();
}
