/*
 * Markup-only dialog that sets no DataContext, so it inherits its host's.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Views.Prescriptions;

public partial class PrescriptionTemplateDialog : UserControl
{
    public PrescriptionTemplateDialog() => InitializeComponent();
}
