/*
 * Markup-only dialog that sets no DataContext, so it inherits its host's.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Views.Laboratory;

public partial class LaboratorySettingsDialog : UserControl
{
    public LaboratorySettingsDialog() => InitializeComponent();
}
