using System.Windows;
using System.Windows.Input;

namespace SelvoMex.App.Behaviors;

public static class FocusBehaviors
{
    /// <summary>
    /// CanExecute depends only on its parameter, so CanExecuteChanged never needs to be raised and
    /// its accessors do nothing.
    /// </summary>
    private sealed class FocusElementCommand : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => parameter is IInputElement;
        public void Execute(object? parameter) => (parameter as IInputElement)?.Focus();
    }

    public static ICommand FocusElement { get; } = new FocusElementCommand();

    /// <summary>
    /// When true, the element takes keyboard focus each time it becomes visible.
    /// </summary>
    public static readonly DependencyProperty FocusOnVisibleProperty =
        DependencyProperty.RegisterAttached(
            nameof(FocusOnVisibleProperty).Replace("Property", ""),
            typeof(bool),
            typeof(FocusBehaviors),
            new PropertyMetadata(false, OnFocusOnVisibleChanged));

    public static bool GetFocusOnVisible(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(FocusOnVisibleProperty);
    }

    public static void SetFocusOnVisible(FrameworkElement element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(FocusOnVisibleProperty, value);
    }

    private static void OnFocusOnVisibleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // Always unsubscribes first, so setting true twice never adds a second handler.
        element.IsVisibleChanged -= OnElementIsVisibleChanged;

        if (e.NewValue is bool enabled && enabled)
            element.IsVisibleChanged += OnElementIsVisibleChanged;
    }

    private static void OnElementIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true || sender is not FrameworkElement element)
            return;

        // Focus is posted to the dispatcher at Input priority instead of being called inside the
        // visibility change notification, so it runs after that change has been processed.
        element.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => element.Focus()));
    }
}
