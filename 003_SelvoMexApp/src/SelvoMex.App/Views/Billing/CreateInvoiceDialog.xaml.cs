/*
 * Code-behind for the invoice creation dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Billing;

public partial class CreateInvoiceDialog : UserControl
{
    public CreateInvoiceDialog()
    {
        InitializeComponent();
    }
}
