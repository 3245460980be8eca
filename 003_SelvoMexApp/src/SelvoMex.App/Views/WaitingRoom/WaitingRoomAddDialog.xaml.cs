using System.Windows.Controls;

namespace SelvoMex.App.Views.WaitingRoom;

/// <summary>
/// Code-behind for the WaitingRoomAddDialog. No code is needed here beyond InitializeComponent.
/// </summary>
public partial class WaitingRoomAddDialog : UserControl
{
    /// <summary>
    /// The DataContext is inherited from the element that hosts the dialog.
    /// </summary>
    public WaitingRoomAddDialog()
    {
        InitializeComponent();
    }
}
