using System.Windows.Controls;

namespace SelvoMex.App.Views.Fiscal
{
    /// <summary>
    /// Diálogo wizard para geração de Pré-Guia G50.
    /// Code-behind mínimo — lógica no
    /// <see cref="ViewModels.Fiscal.G50WizardViewModel"/>.
    /// </summary>
    public partial class G50WizardDialog : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the markup and assigns the x:Name fields; nothing named in the
        /// markup can be used before it runs.
        /// </summary>
        public G50WizardDialog() { InitializeComponent(); }
    }
}
