/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Sms;

public partial class SmsTemplatesDialog : UserControl
{
    public SmsTemplatesDialog()
    {
        InitializeComponent();
    }
}
