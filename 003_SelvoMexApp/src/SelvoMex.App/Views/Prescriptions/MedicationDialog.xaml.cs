/*
 * Code-behind for a user control whose content is defined in XAML; the constructor only loads the
 * markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Prescriptions;

public partial class MedicationDialog : UserControl
{
    public MedicationDialog()
    {
        InitializeComponent();
    }
}
