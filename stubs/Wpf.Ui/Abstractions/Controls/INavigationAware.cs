// Stand-in for Wpf.Ui (not served by the package registry), written from the App's callers:
// the pages of the shell implement it and forward to their view models.
namespace Wpf.Ui.Abstractions.Controls;

/// <summary>Page prévenue par <see cref="Wpf.Ui.Controls.NavigationView"/> quand elle est affichée ou quittée.</summary>
public interface INavigationAware
{
    /// <summary>Appelé après que la page est devenue la page affichée.</summary>
    Task OnNavigatedToAsync();

    /// <summary>Appelé quand la navigation quitte la page.</summary>
    Task OnNavigatedFromAsync();
}
