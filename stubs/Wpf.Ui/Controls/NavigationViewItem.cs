// Stand-in for Wpf.Ui (not served by the package registry), for the App's XAML: one entry of
// a NavigationView menu, which navigates to its TargetPageType when clicked.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Entrée du menu de <see cref="NavigationView"/>.</summary>
public class NavigationViewItem : Button
{
    /// <summary>Propriété de dépendance de <see cref="TargetPageType"/>.</summary>
    public static readonly DependencyProperty TargetPageTypeProperty = DependencyProperty.Register(
        nameof(TargetPageType), typeof(Type), typeof(NavigationViewItem), new PropertyMetadata(null));

    /// <summary>Propriété de dépendance de <see cref="Icon"/>.</summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(NavigationViewItem), new PropertyMetadata(null));

    /// <summary>Propriété de dépendance de <see cref="IsActive"/>.</summary>
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));

    /// <summary>Type de la page ouverte par cette entrée.</summary>
    public Type? TargetPageType
    {
        get => (Type?)GetValue(TargetPageTypeProperty);
        set => SetValue(TargetPageTypeProperty, value);
    }

    /// <summary>Icône de l'entrée (un <see cref="SymbolIcon"/> le plus souvent).</summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Vrai quand la page de cette entrée est affichée.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        internal set => SetValue(IsActiveProperty, value);
    }

    /// <inheritdoc />
    protected override void OnClick()
    {
        base.OnClick();
        if (TargetPageType is { } pageType && FindNavigationView() is { } navigation)
        {
            navigation.Navigate(pageType);
        }
    }

    private NavigationView? FindNavigationView()
    {
        DependencyObject? current = this;
        while (current is not null)
        {
            if (current is NavigationView navigation)
            {
                return navigation;
            }
            current = LogicalTreeHelper.GetParent(current)
                ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null);
        }
        return null;
    }
}
