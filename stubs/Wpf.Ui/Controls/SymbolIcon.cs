// Stand-in for Wpf.Ui (not served by the package registry), for the App's XAML: an icon
// bound to a SymbolRegular. The package's glyph font is not here, so the symbol is shown by
// its name.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>Icône désignée par un <see cref="SymbolRegular"/>.</summary>
public class SymbolIcon : TextBlock
{
    /// <summary>Propriété de dépendance de <see cref="Symbol"/>.</summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol),
        typeof(SymbolRegular),
        typeof(SymbolIcon),
        new FrameworkPropertyMetadata(SymbolRegular.Empty, OnSymbolChanged));

    /// <summary>Crée une icône sans symbole.</summary>
    public SymbolIcon()
    {
    }

    /// <summary>Crée une icône pour <paramref name="symbol"/>.</summary>
    public SymbolIcon(SymbolRegular symbol)
    {
        Symbol = symbol;
    }

    /// <summary>Symbole affiché.</summary>
    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private static void OnSymbolChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (SymbolIcon)d;
        var symbol = (SymbolRegular)e.NewValue;
        icon.Text = symbol == SymbolRegular.Empty ? string.Empty : symbol.ToString();
        AutomationProperties.SetName(icon, icon.Text);
    }
}
