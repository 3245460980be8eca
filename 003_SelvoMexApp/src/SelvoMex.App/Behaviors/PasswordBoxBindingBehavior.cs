/*
 * Gives PasswordBox a bindable password through the two-way attached property BoundPassword,
 * because its Password is a plain property. A change to the attached value writes Password, and a
 * PasswordChanged event writes the attached value back. The first change of BoundPassword
 * subscribes to PasswordChanged. Unload removes the subscription and the next Load restores it.
 * IsMonitoring records whether handlers are attached, and IsUpdating stops the two directions from
 * feeding each other.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Behaviors;

public static class PasswordBoxBindingBehavior
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            nameof(BoundPasswordProperty).Replace("Property", ""),
            typeof(string),
            typeof(PasswordBoxBindingBehavior),
            new FrameworkPropertyMetadata(
                default(string),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnBoundPasswordChanged));

    /// <summary>
    /// True only while OnPasswordChanged pushes the typed password to the binding.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            nameof(IsUpdatingProperty).Replace("Property", ""),
            typeof(bool),
            typeof(PasswordBoxBindingBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// Tells whether PasswordChanged and Unloaded are currently subscribed, so they are never added
    /// twice.
    /// </summary>
    private static readonly DependencyProperty IsMonitoringProperty =
        DependencyProperty.RegisterAttached(
            nameof(IsMonitoringProperty).Replace("Property", ""),
            typeof(bool),
            typeof(PasswordBoxBindingBehavior),
            new PropertyMetadata(false));

    public static string? GetBoundPassword(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (string?)element.GetValue(BoundPasswordProperty);
    }

    public static void SetBoundPassword(DependencyObject element, string? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(BoundPasswordProperty, value);
    }

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox passwordBox)
            return;

        // Subscriptions are made lazily here, the first time a value reaches the box.
        if (!(bool)passwordBox.GetValue(IsMonitoringProperty))
        {
            passwordBox.PasswordChanged += OnPasswordChanged;
            passwordBox.Unloaded += OnPasswordBoxUnloaded;
            passwordBox.SetValue(IsMonitoringProperty, true);
        }

        // A change that comes from the box itself is not written back into Password.
        if ((bool)passwordBox.GetValue(IsUpdatingProperty))
            return;

        // Null becomes an empty string; the ordinal check skips assigning an equal value, which
        // would raise PasswordChanged again.
        var newPassword = e.NewValue as string ?? string.Empty;
        if (!string.Equals(passwordBox.Password, newPassword, StringComparison.Ordinal))
            passwordBox.Password = newPassword;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox)
            return;

        // The flag is set around the write so that OnBoundPasswordChanged, called synchronously by
        // SetBoundPassword, returns early.
        passwordBox.SetValue(IsUpdatingProperty, true);
        SetBoundPassword(passwordBox, passwordBox.Password);
        passwordBox.SetValue(IsUpdatingProperty, false);
    }

    /// <summary>
    /// Détache l'abonnement et le drapeau de surveillance quand le PasswordBox quitte
    /// l'arbre visuel, pour ne pas laisser un handler s'accumuler sur une même instance.
    /// </summary>
    private static void OnPasswordBoxUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox)
            return;

        passwordBox.PasswordChanged -= OnPasswordChanged;
        passwordBox.Unloaded -= OnPasswordBoxUnloaded;
        passwordBox.SetValue(IsMonitoringProperty, false);
        // Removing before adding keeps one Loaded handler even if the box unloads several times
        // before loading again.
        passwordBox.Loaded -= OnPasswordBoxLoaded;
        passwordBox.Loaded += OnPasswordBoxLoaded;
    }

    private static void OnPasswordBoxLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox passwordBox)
            return;

        // The handler removes itself, so it runs once for each unload.
        passwordBox.Loaded -= OnPasswordBoxLoaded;
        // Skipped when a BoundPassword change has already subscribed again since the unload.
        if ((bool)passwordBox.GetValue(IsMonitoringProperty))
            return;

        passwordBox.PasswordChanged += OnPasswordChanged;
        passwordBox.Unloaded += OnPasswordBoxUnloaded;
        passwordBox.SetValue(IsMonitoringProperty, true);
    }
}
