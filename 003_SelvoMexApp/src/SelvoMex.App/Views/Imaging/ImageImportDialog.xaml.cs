using System.Windows;
using System.Windows.Controls;
using SelvoMex.App.ViewModels.Imaging;

namespace SelvoMex.App.Views.Imaging;

/// <summary>
/// Code-behind for the image import tool.
/// </summary>
public partial class ImageImportDialog : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Sets no DataContext, so its bindings resolve against whatever DataContext the host gives it.
    /// </summary>
    public ImageImportDialog() => InitializeComponent();
}
