/*
 * WPF UserControl code-behind with no logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Security;

public partial class UserDialog : UserControl
{
    public UserDialog()
    {
        InitializeComponent();
    }
}
