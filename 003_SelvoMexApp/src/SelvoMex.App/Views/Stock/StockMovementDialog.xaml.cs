/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Stock;

public partial class StockMovementDialog : UserControl
{
    public StockMovementDialog()
    {
        InitializeComponent();
    }
}
