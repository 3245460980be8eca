using System.Windows.Controls;

namespace SelvoMex.App.Views.Payments;

/// <summary>
/// Code-behind for <see cref="PatientReceivableTab"/>.
/// </summary>
public partial class PatientReceivableTab : UserControl
{
    /// <summary>
    /// Sets no DataContext, so its bindings resolve against whatever DataContext the host gives it.
    /// </summary>
    public PatientReceivableTab() => InitializeComponent();
}
