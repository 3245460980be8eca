/*
 * Code-behind for a XAML-defined user control; the constructor only builds the markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class RevenueReportView : UserControl
{
    public RevenueReportView()
    {
        InitializeComponent();
    }
}
