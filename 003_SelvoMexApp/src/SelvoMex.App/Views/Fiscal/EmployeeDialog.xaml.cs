using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Diálogo de funcionário (criar/editar).
    /// </summary>
    public partial class EmployeeDialog : UserControl
    {
        public EmployeeDialog()
        {
            InitializeComponent();
        }
    }
}
