using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Diálogo de activo fixo (criar/editar) — CRUD simplificado inline no Módulo Fiscal.
    /// </summary>
    public partial class FixedAssetDialog : UserControl
    {
        public FixedAssetDialog()
        {
            InitializeComponent();
        }
    }
}
