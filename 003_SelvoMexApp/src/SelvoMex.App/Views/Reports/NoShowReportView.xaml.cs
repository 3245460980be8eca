/*
 * Code-behind for a user control whose content is defined in XAML; it only loads that markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Reports;

public partial class NoShowReportView : UserControl
{
    public NoShowReportView()
    {
        InitializeComponent();
    }
}
