/*
 * Lets XAML run a command when an element is loaded or unloaded. Setting either attached property
 * subscribes one shared static handler the first time the value goes from null to a command, and
 * unsubscribes it when the value goes back to null. When the event fires, the handler reads the
 * current command from the sender and runs it with a null parameter if CanExecute allows.
 */
using System.Windows;
using System.Windows.Input;

namespace SelvoMex.App.Behaviors;

// Attached properties that run a command when an element is loaded or unloaded.
public static class CommandBehaviors
{
    public static readonly DependencyProperty LoadedCommandProperty =
        DependencyProperty.RegisterAttached(
            "LoadedCommand",
            typeof(ICommand),
            typeof(CommandBehaviors),
            new PropertyMetadata(null, OnLoadedCommandChanged));

    public static readonly DependencyProperty UnloadedCommandProperty =
        DependencyProperty.RegisterAttached(
            "UnloadedCommand",
            typeof(ICommand),
            typeof(CommandBehaviors),
            new PropertyMetadata(null, OnUnloadedCommandChanged));

    public static ICommand? GetLoadedCommand(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (ICommand?)element.GetValue(LoadedCommandProperty);
    }

    public static void SetLoadedCommand(DependencyObject element, ICommand? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(LoadedCommandProperty, value);
    }

    public static ICommand? GetUnloadedCommand(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (ICommand?)element.GetValue(UnloadedCommandProperty);
    }

    public static void SetUnloadedCommand(DependencyObject element, ICommand? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(UnloadedCommandProperty, value);
    }

    private static void OnLoadedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Elements that are not a FrameworkElement have no Loaded or Unloaded event here, so the
        // value is stored but never runs.
        if (d is not FrameworkElement element)
            return;
        // Only the null-to-command and command-to-null transitions touch the event, so swapping
        // one command for another keeps exactly one subscription and the handler never runs twice.
        if (e.OldValue is null && e.NewValue is not null)
            element.Loaded += OnElementLoaded;
        else if (e.OldValue is not null && e.NewValue is null)
            element.Loaded -= OnElementLoaded;
    }

    private static void OnUnloadedCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;
        if (e.OldValue is null && e.NewValue is not null)
            element.Unloaded += OnElementUnloaded;
        else if (e.OldValue is not null && e.NewValue is null)
            element.Unloaded -= OnElementUnloaded;
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        // The command is read when the event fires rather than captured at subscription, so
        // whichever command is set at that moment is the one executed.
        var cmd = GetLoadedCommand((DependencyObject)sender);
        if (cmd is not null && cmd.CanExecute(null))
            cmd.Execute(null);
    }

    private static void OnElementUnloaded(object sender, RoutedEventArgs e)
    {
        var cmd = GetUnloadedCommand((DependencyObject)sender);
        if (cmd is not null && cmd.CanExecute(null))
            cmd.Execute(null);
    }
}
