/*
 * Markup-only dialog that sets no DataContext, so it inherits its host's.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Patients;

public partial class PatientDialog : UserControl
{
    public PatientDialog() => InitializeComponent();
}
