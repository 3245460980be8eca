/*
 * Code-behind for a XAML-defined user control with no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class ExpenseReportView : UserControl
{
    public ExpenseReportView()
    {
        InitializeComponent();
    }
}
