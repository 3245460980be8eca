using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-tab «Calendário» do Módulo Fiscal. Code-behind vazio
    /// (lógica no <see cref="ViewModels.Fiscal.FiscalCalendarViewModel"/>).
    /// </summary>
    public partial class FiscalCalendarView : UserControl
    {
        public FiscalCalendarView()
        {
            InitializeComponent();
        }
    }
}
