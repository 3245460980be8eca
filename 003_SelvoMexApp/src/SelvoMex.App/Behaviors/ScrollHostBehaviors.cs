using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelvoMex.App.Behaviors;

/// <summary>
/// Confines an element to the viewport of its nearest enclosing <see cref="ScrollViewer"/>
/// by disabling that host's vertical scrolling.
/// </summary>
public static class ScrollHostBehaviors
{
    public static readonly DependencyProperty ConfineToViewportProperty =
        DependencyProperty.RegisterAttached(
            "ConfineToViewport",
            typeof(bool),
            typeof(ScrollHostBehaviors),
            new PropertyMetadata(false, OnConfineToViewportChanged));

    public static bool GetConfineToViewport(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(ConfineToViewportProperty);
    }

    public static void SetConfineToViewport(FrameworkElement element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(ConfineToViewportProperty, value);
    }

    private static void OnConfineToViewportChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Removing before adding keeps repeated true values from stacking handlers. Setting false
        // only unhooks; it never re-enables the host's vertical scrolling.
        element.Loaded -= OnElementLoaded;
        if (e.NewValue is bool enabled && enabled)
        {
            // Confine runs on every Loaded, so a host is re-confined after the element is unloaded
            // and loaded again.
            element.Loaded += OnElementLoaded;

            // An already-materialized target must be confined immediately. Subscribing to
            // Loaded alone never fires for one, which would leave the behavior a silent no-op.
            if (element.IsLoaded)
            {
                Confine(element);
            }
        }
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            Confine(element);
        }
    }

    private static void Confine(FrameworkElement element)
    {
        var host = FindHost(element);
        if (host is null)
        {
            return;
        }

        // With vertical scrolling disabled the host measures its content at the viewport
        // height instead of letting it grow without bound.
        host.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    private static ScrollViewer? FindHost(DependencyObject element)
    {
        // The search starts at the parent, so an element that is itself a ScrollViewer is never
        // treated as its own host.
        for (var current = VisualTreeHelper.GetParent(element); current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer host)
            {
                return host;
            }
        }

        return null;
    }
}
