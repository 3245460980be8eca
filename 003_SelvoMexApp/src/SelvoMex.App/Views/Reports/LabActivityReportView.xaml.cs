/*
 * Code-behind for a user control whose layout lives entirely in its XAML file.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class LabActivityReportView : UserControl
{
    public LabActivityReportView()
    {
        InitializeComponent();
    }
}
