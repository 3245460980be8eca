/*
 * Code-behind for a XAML-defined user control; it only initializes the generated components.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class ProfitReportView : UserControl
{
    public ProfitReportView()
    {
        InitializeComponent();
    }
}
