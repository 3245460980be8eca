/*
 * WPF UserControl code-behind; construction only calls InitializeComponent to load its markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Security;

public partial class PractitionerDialog : UserControl
{
    public PractitionerDialog()
    {
        InitializeComponent();
    }
}
