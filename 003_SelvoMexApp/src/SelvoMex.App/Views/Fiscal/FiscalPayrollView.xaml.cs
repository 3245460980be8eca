using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-aba «Salários» do Módulo Fiscal.
    /// <para>
    /// Code-behind vazio; a lógica vive no
    /// <see cref="ViewModels.Fiscal.FiscalPayrollViewModel"/>.
    /// </para>
    /// </summary>
    public partial class FiscalPayrollView : UserControl
    {
        public FiscalPayrollView()
        {
            InitializeComponent();
        }
    }
}
