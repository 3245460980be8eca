/*
 * WPF UserControl code-behind holding no logic beyond InitializeComponent.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class SequencesView : UserControl
{
    public SequencesView() => InitializeComponent();
}
