using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Dashboard Fiscal» do Módulo Fiscal.
    /// <para>
    /// Code-behind vazio; a lógica vive no
    /// <see cref="ViewModels.Fiscal.FiscalDashboardViewModel"/>.
    /// </para>
    /// </summary>
    public partial class FiscalDashboardView : UserControl
    {
        public FiscalDashboardView()
        {
            InitializeComponent();
        }
    }
}
