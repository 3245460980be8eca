using System.Windows;
using System.Windows.Controls;

namespace SelvoMex.App.Views.Imaging;

/// <summary>
/// Code-behind for <see cref="ImageViewerOverlay"/>.
/// </summary>
public partial class ImageViewerOverlay : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Sets no DataContext, so its bindings resolve against whatever DataContext the host gives it.
    /// </summary>
    public ImageViewerOverlay() => InitializeComponent();
}
