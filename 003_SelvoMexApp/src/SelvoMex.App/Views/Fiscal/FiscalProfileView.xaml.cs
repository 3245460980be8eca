using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Sub-separador «Perfil fiscal» dentro do separador Fiscal. Code-behind merge (resolve
    /// x:Name via partial class generado pelo markup compiler).
    /// </summary>
    public partial class FiscalProfileView : UserControl
    {
        public FiscalProfileView()
        {
            // Assigns the x:Name fields declared in the markup; they stay null until this call
            // returns.
            InitializeComponent();
        }
    }
}
