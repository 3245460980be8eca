/*
 * WPF UserControl code-behind; the constructor just runs InitializeComponent for its markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class CabinetIdentityView : UserControl
{
    public CabinetIdentityView() => InitializeComponent();
}
