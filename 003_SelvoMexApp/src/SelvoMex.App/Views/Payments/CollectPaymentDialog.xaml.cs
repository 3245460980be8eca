/*
 * Markup-only dialog that sets no DataContext, so it inherits its host's.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Payments;

public partial class CollectPaymentDialog : UserControl
{
    public CollectPaymentDialog() => InitializeComponent();
}
