using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Anualidade» do Módulo Fiscal.
    /// <para>
    /// Code-behind vazio; a lógica vive no
    /// <see cref="ViewModels.Fiscal.FiscalAnnualViewModel"/>.
    /// </para>
    /// </summary>
    public partial class FiscalAnnualView : UserControl
    {
        public FiscalAnnualView()
        {
            InitializeComponent();
        }
    }
}
