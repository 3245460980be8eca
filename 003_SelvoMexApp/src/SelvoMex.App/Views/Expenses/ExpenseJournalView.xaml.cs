/*
 * Code-behind for a journal user control with no logic beyond loading XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Expenses
{
    public partial class ExpenseJournalView : UserControl
    {
        public ExpenseJournalView()
        {
            InitializeComponent();
        }
    }
}
