/*
 * User control that loads its XAML and offers a Title string dependency property, so callers can
 * set Title in markup or through a binding.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Shell;

public partial class ModulePlaceholder : UserControl
{
    public ModulePlaceholder()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The default is an empty string, so an unset Title reads as empty rather than null.
    /// </summary>
    public static readonly System.Windows.DependencyProperty TitleProperty =
        System.Windows.DependencyProperty.Register(nameof(Title), typeof(string), typeof(ModulePlaceholder),
            new System.Windows.PropertyMetadata(System.String.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
