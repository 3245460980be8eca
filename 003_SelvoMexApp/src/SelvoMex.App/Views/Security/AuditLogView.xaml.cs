/*
 * WPF UserControl code-behind; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Security;

public partial class AuditLogView : UserControl
{
    public AuditLogView()
    {
        InitializeComponent();
    }
}
