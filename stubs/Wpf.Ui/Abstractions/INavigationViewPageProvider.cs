// Stand-in for Wpf.Ui (not served by the package registry), written from the App's callers:
// NavigationViewPageProvider implements it, App registers it and ShellWindow hands it to
// NavigationView.SetPageProviderService.
namespace Wpf.Ui.Abstractions;

/// <summary>Fournit l'instance de page à afficher pour un type de page (injection de dépendances).</summary>
public interface INavigationViewPageProvider
{
    /// <summary>Page à afficher pour <paramref name="pageType"/> ; <see langword="null"/> quand aucune n'est connue.</summary>
    object? GetPage(Type pageType);
}
