using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Declarações» do Módulo Fiscal.
    /// <para>
    /// Code-behind vazio; a lógica vive no
    /// <see cref="ViewModels.Fiscal.FiscalDeclarationsViewModel"/>.
    /// </para>
    /// </summary>
    public partial class FiscalDeclarationsView : UserControl
    {
        public FiscalDeclarationsView()
        {
            InitializeComponent();
        }
    }
}
