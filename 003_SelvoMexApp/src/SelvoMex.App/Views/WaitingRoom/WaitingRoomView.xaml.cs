using System.Windows.Controls;
using SelvoMex.App.ViewModels.WaitingRoom;

namespace SelvoMex.App.Views.WaitingRoom;

/// <summary>
/// Code-behind for WaitingRoomView. Sets DataContext to WaitingRoomViewModel injected via constructor.
/// </summary>
public partial class WaitingRoomView : Page
{
    public WaitingRoomView(WaitingRoomViewModel viewModel)
    {
        // Assigned before InitializeComponent so bindings find the view model when the XAML loads;
        // this page receives no navigation callbacks.
        DataContext = viewModel;
        InitializeComponent();
    }
}
