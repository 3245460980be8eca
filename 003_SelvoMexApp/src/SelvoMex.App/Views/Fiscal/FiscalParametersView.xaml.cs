using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Parâmetros» do Módulo Fiscal. Code-behind vazio
    /// (lógica no <see cref="ViewModels.Fiscal.FiscalParametersViewModel"/>).
    /// </summary>
    public partial class FiscalParametersView : UserControl
    {
        public FiscalParametersView()
        {
            InitializeComponent();
        }
    }
}
