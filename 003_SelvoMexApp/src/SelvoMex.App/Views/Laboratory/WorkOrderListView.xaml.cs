using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Views.Laboratory;

/// <summary>
/// Code-behind for <see cref="WorkOrderListView"/>.
/// </summary>
public partial class WorkOrderListView : UserControl
{
    /// <summary>
    /// Sets no DataContext, so its bindings resolve against whatever DataContext the host gives it.
    /// </summary>
    public WorkOrderListView() => InitializeComponent();
}
