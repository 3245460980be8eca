using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Receitas» do Módulo Fiscal. Code-behind vazio (lógica no
    /// <see cref="ViewModels.Fiscal.FiscalRevenueJournalViewModel"/>).
    /// </summary>
    public partial class FiscalRevenueJournalView : UserControl
    {
        public FiscalRevenueJournalView()
        {
            InitializeComponent();
        }
    }
}
