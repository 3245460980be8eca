using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Diálogo de criação manual de evento fiscal.
    /// </summary>
    public partial class FiscalEventDialog : UserControl
    {
        public FiscalEventDialog()
        {
            InitializeComponent();
        }
    }
}
