using Wpf.Ui.Abstractions;

namespace SelvoMex.App.Services.Navigation;

/// <summary>Resout les pages du <see cref="Wpf.Ui.Controls.NavigationView"/> depuis l'injection de dependances.</summary>
public sealed class NavigationViewPageProvider : INavigationViewPageProvider
{
    private readonly IServiceProvider _services;

    public NavigationViewPageProvider(IServiceProvider services) => _services = services;

    /// <summary>
    /// Page types must be registered in the container; an unregistered type makes GetService return
    /// null.
    /// </summary>
    public object GetPage(Type pageType) => _services.GetService(pageType)!;
}
