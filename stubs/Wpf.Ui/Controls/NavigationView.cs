// Stand-in for Wpf.Ui (not served by the package registry), written from the App's callers:
// ShellWindow hands it the page provider (SetPageProviderService) and opens pages by type
// (Navigate). The XAML declares the menu (MenuItems, FooterMenuItems) and the pane header.
// Pages are resolved through the provider, shown in a frame, and told through
// INavigationAware when they are shown or left.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Menu de navigation latéral et zone où s'affiche la page courante.</summary>
public class NavigationView : Control
{
    private const string FramePartName = "PART_Frame";

    /// <summary>Propriété de dépendance de <see cref="PaneHeader"/>.</summary>
    public static readonly DependencyProperty PaneHeaderProperty = DependencyProperty.Register(
        nameof(PaneHeader), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    private static readonly DependencyPropertyKey CurrentPagePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(CurrentPage), typeof(object), typeof(NavigationView), new PropertyMetadata(null));

    /// <summary>Propriété de dépendance de <see cref="CurrentPage"/>.</summary>
    public static readonly DependencyProperty CurrentPageProperty = CurrentPagePropertyKey.DependencyProperty;

    private INavigationViewPageProvider? _pageProvider;
    private Frame? _frame;

    static NavigationView()
    {
        TemplateProperty.OverrideMetadata(typeof(NavigationView), new FrameworkPropertyMetadata(CreateDefaultTemplate()));
    }

    /// <summary>Entrées principales du menu.</summary>
    public ObservableCollection<object> MenuItems { get; } = [];

    /// <summary>Entrées du pied de menu.</summary>
    public ObservableCollection<object> FooterMenuItems { get; } = [];

    /// <summary>Contenu affiché au-dessus du menu.</summary>
    public object? PaneHeader
    {
        get => GetValue(PaneHeaderProperty);
        set => SetValue(PaneHeaderProperty, value);
    }

    /// <summary>Page affichée ; <see langword="null"/> avant la première navigation.</summary>
    public object? CurrentPage
    {
        get => GetValue(CurrentPageProperty);
        private set => SetValue(CurrentPagePropertyKey, value);
    }

    /// <summary>Levé après chaque navigation, avec la page affichée.</summary>
    public event EventHandler<object>? Navigated;

    /// <summary>Fixe le fournisseur qui résout les pages par leur type.</summary>
    public void SetPageProviderService(INavigationViewPageProvider pageProvider)
    {
        ArgumentNullException.ThrowIfNull(pageProvider);
        _pageProvider = pageProvider;
    }

    /// <summary>
    /// Affiche la page de type <paramref name="pageType"/> et marque l'entrée de menu qui la cible.
    /// </summary>
    /// <returns><see langword="false"/> quand le fournisseur ne connaît pas ce type.</returns>
    public bool Navigate(Type pageType)
    {
        ArgumentNullException.ThrowIfNull(pageType);
        if (_pageProvider is null)
        {
            throw new InvalidOperationException("SetPageProviderService must be called before Navigate.");
        }

        var page = _pageProvider.GetPage(pageType);
        if (page is null)
        {
            return false;
        }

        var previous = CurrentPage;
        if (!ReferenceEquals(previous, page))
        {
            CurrentPage = page;
            _frame?.Navigate(page);
            if (previous is INavigationAware left)
            {
                Notify(left.OnNavigatedFromAsync);
            }
            if (page is INavigationAware shown)
            {
                Notify(shown.OnNavigatedToAsync);
            }
        }

        foreach (var item in MenuItems.Concat(FooterMenuItems).OfType<NavigationViewItem>())
        {
            item.IsActive = item.TargetPageType == pageType;
        }

        Navigated?.Invoke(this, page);
        return true;
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _frame = GetTemplateChild(FramePartName) as Frame;
        if (_frame is not null)
        {
            _frame.NavigationUIVisibility = NavigationUIVisibility.Hidden;
            _frame.JournalOwnership = JournalOwnership.OwnsJournal;
            if (CurrentPage is { } page)
            {
                _frame.Navigate(page);
            }
        }
    }

    // Les erreurs d'une page remontent au dispatcher, qui les journalise.
    private static async void Notify(Func<Task> callback) => await callback();

    // Menu à gauche (en-tête, entrées, pied), page courante à droite dans un cadre.
    private static ControlTemplate CreateDefaultTemplate()
    {
        var root = new FrameworkElementFactory(typeof(DockPanel));

        var pane = new FrameworkElementFactory(typeof(DockPanel));
        pane.SetValue(DockPanel.DockProperty, Dock.Left);
        pane.SetValue(FrameworkElement.MinWidthProperty, 200.0);

        var header = new FrameworkElementFactory(typeof(ContentPresenter));
        header.SetValue(DockPanel.DockProperty, Dock.Top);
        header.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(PaneHeaderProperty));
        pane.AppendChild(header);

        var footer = new FrameworkElementFactory(typeof(ItemsControl));
        footer.SetValue(DockPanel.DockProperty, Dock.Bottom);
        footer.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(FooterMenuItems))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        pane.AppendChild(footer);

        var menu = new FrameworkElementFactory(typeof(ItemsControl));
        menu.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding(nameof(MenuItems))
        {
            RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
        });
        pane.AppendChild(menu);

        root.AppendChild(pane);

        var frame = new FrameworkElementFactory(typeof(Frame), FramePartName);
        frame.SetValue(Frame.FocusableProperty, false);
        root.AppendChild(frame);

        return new ControlTemplate(typeof(NavigationView)) { VisualTree = root };
    }
}
