/*
 * Code-behind for a print preview user control that only loads its XAML.
 */
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Documents
{
    public partial class PrintPreviewDialog : System.Windows.Controls.UserControl
    {
        public PrintPreviewDialog() : base()
        {
            InitializeComponent();
        }
    }
}
