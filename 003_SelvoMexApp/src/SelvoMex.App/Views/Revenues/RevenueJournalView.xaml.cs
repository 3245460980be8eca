/*
 * Code-behind for a user control whose layout lives entirely in its XAML file.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Revenues;

public partial class RevenueJournalView : UserControl
{
    public RevenueJournalView()
    {
        InitializeComponent();
    }
}
