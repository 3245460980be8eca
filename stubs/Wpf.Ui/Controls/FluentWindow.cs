// Stand-in for Wpf.Ui (not served by the package registry), for the App's XAML: the window
// type a view may take as its root. A plain WPF window.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>Fenêtre de l'application.</summary>
public class FluentWindow : Window
{
}
