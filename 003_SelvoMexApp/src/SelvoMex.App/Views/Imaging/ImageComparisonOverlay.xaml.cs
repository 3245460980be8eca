/*
 * Imaging comparison overlay with no code of its own; its layout and bindings come entirely from
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Imaging;

namespace SelvoMex.App.Views.Imaging;

/// <summary>Side-by-side imaging comparison overlay.</summary>
public partial class ImageComparisonOverlay : System.Windows.Controls.UserControl
{
    public ImageComparisonOverlay() => InitializeComponent();
}
