using System.Windows.Controls;

namespace SelvoMex.App.Views.Expenses
{
    /// <summary>
    /// Diálogo de Definições do Módulo de Despesas.
    /// </summary>
    public partial class ExpenseSettingsDialog : UserControl
    {
        public ExpenseSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
