/*
 * Runs a bound command, with a null parameter, every time the element raises Loaded, provided
 * CanExecute allows it.
 */
using System.Windows;
using System.Windows.Input;

namespace SelvoMex.App.Behaviors;

public static class LoadedCommandBehavior
{
    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.RegisterAttached(
            nameof(CommandProperty).Replace("Property", ""),
            typeof(ICommand),
            typeof(LoadedCommandBehavior),
            new PropertyMetadata(null, OnCommandChanged));

    public static ICommand? GetCommand(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (ICommand?)element.GetValue(CommandProperty);
    }

    public static void SetCommand(FrameworkElement element, ICommand? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(CommandProperty, value);
    }

    private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // The handler is removed first, so setting the command again never subscribes twice; a
        // null value only unsubscribes.
        element.Loaded -= OnElementLoaded;

        if (e.NewValue is ICommand)
            element.Loaded += OnElementLoaded;
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        // The command is read at load time, so the latest bound value is the one run.
        var command = GetCommand((FrameworkElement)sender);
        if (command is not null && command.CanExecute(null))
            command.Execute(null);
    }
}
