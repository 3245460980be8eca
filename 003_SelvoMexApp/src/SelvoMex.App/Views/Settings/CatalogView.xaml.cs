/*
 * WPF UserControl with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Settings;

public partial class CatalogView : UserControl
{
    public CatalogView() => InitializeComponent();
}
