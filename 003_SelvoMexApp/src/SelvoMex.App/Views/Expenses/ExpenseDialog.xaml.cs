/*
 * User control code-behind that only loads its XAML when constructed.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Expenses
{
    public partial class ExpenseDialog : UserControl
    {
        public ExpenseDialog()
        {
            InitializeComponent();
        }
    }
}
