using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Exportações» do Módulo Fiscal.
    /// <para>
    /// Code-behind vazio; a lógica vive no
    /// <see cref="ViewModels.Fiscal.FiscalExportsViewModel"/>.
    /// </para>
    /// </summary>
    public partial class FiscalExportsView : UserControl
    {
        public FiscalExportsView()
        {
            InitializeComponent();
        }
    }
}
