using System.Threading.Tasks;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Settings;
using Wpf.Ui.Abstractions.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class SettingsView : Page, INavigationAware
{
    private readonly SettingsHubViewModel _hub;

    public SettingsView(SettingsHubViewModel hub)
    {
        _hub = hub;
        // Assigned before InitializeComponent so the XAML bindings resolve against the hub on
        // their first pass, without rebinding afterwards.
        DataContext = hub;
        InitializeComponent();
    }

    /// <summary>
    /// Wpf.Ui pages don't auto-wire their ViewModel's <see cref="INavigationAware"/>
    /// to the Frame navigation events, so the page forwards them to the hub
    /// on the way in/out.
    /// </summary>
    public Task OnNavigatedToAsync() => _hub.OnNavigatedToAsync();

    public Task OnNavigatedFromAsync() => _hub.OnNavigatedFromAsync();
}
