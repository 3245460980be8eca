/*
 * Code-behind for a user control whose content is defined in XAML; it only loads that markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Prescriptions;

public partial class DoseCalculatorDialog : UserControl
{
    public DoseCalculatorDialog()
    {
        InitializeComponent();
    }
}
