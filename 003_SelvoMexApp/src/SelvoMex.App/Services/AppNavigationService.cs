/*
 * Switches the application's main window between the login and shell windows, and keeps at most
 * one ticket display window open beside them. Each window is resolved from the service provider
 * and given the current language's flow direction. A new main window is shown before the previous
 * one is closed.
 */
using SelvoMex.App.Views.Display;
using SelvoMex.App.Views.Login;
using SelvoMex.App.Views.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace SelvoMex.App.Services;

public sealed class AppNavigationService : IAppNavigationService
{
    private readonly IServiceProvider _services;
    private readonly LocalizationService _localization;

    public AppNavigationService(IServiceProvider services, LocalizationService localization)
    {
        _services = services;
        _localization = localization;
    }

    public void ShowLogin()
    {
        Swap(_services.GetRequiredService<LoginWindow>());
    }

    public void ShowShell()
    {
        Swap(_services.GetRequiredService<ShellWindow>());
    }

    public void ShowTicketDisplay()
    {
        // If a display window is already open, it is restored from minimized and brought forward
        // instead of a second one being created.
        if (_display is not null)
        {
            if (_display.WindowState == System.Windows.WindowState.Minimized)
            {
                _display.WindowState = System.Windows.WindowState.Maximized;
            }
            _display.Activate();
            return;
        }

        var window = _services.GetRequiredService<TicketDisplayWindow>();
        // Clearing the reference when the window closes lets the next call create a fresh display
        // window.
        window.Closed += (_, _) => _display = null;
        _display = window;
        _localization.ApplyFlowDirection(window);
        window.Show();
    }

    private TicketDisplayWindow? _display;

    private void Swap(System.Windows.Window next)
    {
        var app = System.Windows.Application.Current;
        var previous = app.MainWindow;
        app.MainWindow = next;
        _localization.ApplyFlowDirection(next);
        next.Show();
        // The previous window closes only after the new one is set as MainWindow and shown. If the
        // provider returns the same instance again, that window stays open.
        if (previous is not null && !ReferenceEquals(previous, next))
        {
            previous.Close();
        }
    }
}
