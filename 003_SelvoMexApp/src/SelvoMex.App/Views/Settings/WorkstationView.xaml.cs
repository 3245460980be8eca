/*
 * WPF UserControl whose constructor only loads the XAML-declared content.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class WorkstationView : UserControl
{
    public WorkstationView() => InitializeComponent();
}
