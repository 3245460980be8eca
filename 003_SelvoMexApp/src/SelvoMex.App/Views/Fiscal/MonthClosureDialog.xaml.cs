using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Diálogo de fecho mensal de receitas.
    /// </summary>
    public partial class MonthClosureDialog : UserControl
    {
        public MonthClosureDialog()
        {
            InitializeComponent();
        }
    }
}
