using System.Windows.Controls;

namespace SelvoMex.App.Views.Lock;

/// <summary>
/// Code-behind for <see cref="LockView"/>.
/// </summary>
public partial class LockView : UserControl
{
    /// <summary>
    /// Sets no DataContext, so its bindings resolve against whatever DataContext the host gives it.
    /// </summary>
    public LockView()
    {
        InitializeComponent();
    }
}
