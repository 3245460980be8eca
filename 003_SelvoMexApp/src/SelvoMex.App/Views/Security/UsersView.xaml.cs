/*
 * Code-behind for a XAML-defined user control; the constructor only builds the markup.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Security;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
