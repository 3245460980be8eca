/*
 * Code-behind for a dialog user control that only loads its XAML markup.
 */
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Documents
{
    public partial class DocumentEmissionDialog : System.Windows.Controls.UserControl
    {
        public DocumentEmissionDialog()
        {
            InitializeComponent();
        }
    }
}
