namespace SelvoMex.App.Services;

/// <summary>
/// Abstraction over switching the application's main window between the login page and the
/// app shell when authentication is gained or lost.
/// </summary>
public interface IAppNavigationService
{
    /// <summary>Switches the main window to the login page.</summary>
    void ShowLogin();

    /// <summary>Switches the main window to the app shell.</summary>
    void ShowShell();

    /// <summary>Switches the main window to the presentation-only ticket display.</summary>
    void ShowTicketDisplay();
}
