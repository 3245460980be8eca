/*
 * Keeps an element's FlowDirection in step with the FlowDirection of the window that hosts it.
 * Setting FollowsWindow to true hooks Loaded and Unloaded; Attach copies the window's value and
 * subscribes to its changes, and Detach removes that subscription. Each element's window and
 * handler are kept in a weak table, so Detach can remove the exact delegate it added.
 * RegisterForPages turns the behavior on for every Page as it loads.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Behaviors;

public static class FlowDirectionBehavior
{
    public static readonly DependencyProperty FollowsWindowProperty =
        DependencyProperty.RegisterAttached(
            nameof(FollowsWindowProperty).Replace("Property", ""),
            typeof(bool),
            typeof(FlowDirectionBehavior),
            new PropertyMetadata(false, OnFollowsWindowChanged));

    /// <summary>
    /// Descriptor used to watch FlowDirection on a Window instance, since Window offers no change
    /// event for it.
    /// </summary>
    private static readonly DependencyPropertyDescriptor WindowFlowDirection =
        DependencyPropertyDescriptor.FromProperty(FrameworkElement.FlowDirectionProperty, typeof(Window));

    /// <summary>
    /// Keyed weakly by element, so an entry never keeps its element alive on its own.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Abonnement> _abonnements = new();

    private sealed record Abonnement(Window Window, EventHandler Handler);

    private static bool _registered;

    public static void RegisterForPages()
    {
        // Guards against registering the class handler twice, which would make the Page Loaded
        // callback run twice.
        if (_registered) return;
        _registered = true;

        EventManager.RegisterClassHandler(
            typeof(Page),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // The first load sets the property and its change callback attaches at once; later
                // loads find it already true, raise no change callback, and are handled by the
                // instance Loaded handler.
                if (sender is DependencyObject d)
                    SetFollowsWindow(d, true);
            }));
    }

    public static bool GetFollowsWindow(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(FollowsWindowProperty);
    }

    public static void SetFollowsWindow(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(FollowsWindowProperty, value);
    }

    private static void OnFollowsWindowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        if (e.NewValue is bool enabled && enabled)
        {
            element.Loaded += OnElementLoaded;
            element.Unloaded += OnElementUnloaded;
            // When the property is set while the element is already loaded, Loaded will not fire
            // again, so the element is attached immediately.
            if (element.IsLoaded)
                Attach(element);
        }
        else
        {
            element.Loaded -= OnElementLoaded;
            element.Unloaded -= OnElementUnloaded;
            Detach(element);
        }
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            Attach(element);
    }

    private static void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
            Detach(element);
    }

    private static void Attach(FrameworkElement element)
    {
        var window = Window.GetWindow(element);
        // An element not inside a window is left as it is.
        if (window is null) return;

        // Clears any earlier subscription, for example to a previous window; without it
        // ConditionalWeakTable.Add would throw on the duplicate key.
        Detach(element);

        // WeakReference pour ne pas tenir la page en vie
        var weak = new WeakReference<FrameworkElement>(element);
        var handler = new EventHandler((sender, _) =>
        {
            if (weak.TryGetTarget(out var el) && sender is Window w)
                el.FlowDirection = w.FlowDirection;
        });

        _abonnements.Add(element, new Abonnement(window, handler));
        WindowFlowDirection.AddValueChanged(window, handler);
        // Copies the current value once, since the handler only fires on later changes.
        element.FlowDirection = window.FlowDirection;
    }

    private static void Detach(FrameworkElement element)
    {
        if (_abonnements.TryGetValue(element, out var abonnement))
        {
            WindowFlowDirection.RemoveValueChanged(abonnement.Window, abonnement.Handler);
            _abonnements.Remove(element);
        }
    }
}
