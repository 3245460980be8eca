/*
 * Full-screen ticket display window: on load it moves to a second monitor if one is found,
 * maximizes, and starts the injected view model. Escape closes it.
 */
using System.Windows;
using System.Windows.Input;
using SelvoMex.App.ViewModels.Display;

namespace SelvoMex.App.Views.Display;

public partial class TicketDisplayWindow : Window
{
    public TicketDisplayWindow(TicketDisplayViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MoveToSecondaryScreen();
        WindowState = WindowState.Maximized;

        if (DataContext is TicketDisplayViewModel vm)
            vm.OnNavigatedToAsync();
    }

    private void MoveToSecondaryScreen()
    {
        var virtualLeft  = SystemParameters.VirtualScreenLeft;
        var virtualWidth = SystemParameters.VirtualScreenWidth;
        var primaryWidth = SystemParameters.PrimaryScreenWidth;

        // Only move if there's a secondary screen (virtual desktop wider than primary)
        if (virtualLeft + virtualWidth > primaryWidth + 1)
        {
            // Example: primary 1920 wide, virtual left 0, virtual width 3840 gives 3840 > 1921, so
            // the window moves to x=1921, right of the primary.
            Left = primaryWidth + 1;
        }
        else if (virtualLeft < -1)
        {
            // A monitor left of the primary makes the virtual left negative, e.g. -1920, and that
            // becomes the window's left edge.
            Left = virtualLeft;
        }
        else
        {
            return;
        }

        Top     = SystemParameters.VirtualScreenTop;
        Topmost = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e?.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }
}
