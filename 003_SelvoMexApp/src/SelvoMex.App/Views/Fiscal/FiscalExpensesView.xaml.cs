/*
 * Code-behind for a fiscal user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    public partial class FiscalExpensesView : UserControl
    {
        public FiscalExpensesView()
        {
            InitializeComponent();
        }
    }
}
