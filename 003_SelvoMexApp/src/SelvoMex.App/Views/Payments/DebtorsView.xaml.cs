using System.Windows.Controls;
using SelvoMex.App.ViewModels.Payments;

namespace SelvoMex.App.Views.Payments;

/// <summary>
/// Code-behind for <see cref="DebtorsView"/>.
/// </summary>
public partial class DebtorsView : UserControl
{
    /// <summary>Initializes the control.</summary>
    public DebtorsView() => InitializeComponent();
}
