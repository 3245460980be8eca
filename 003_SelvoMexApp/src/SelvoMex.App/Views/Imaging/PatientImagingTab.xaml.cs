/*
 * Imaging tab that opens a viewer when a tile is double-clicked by running the view model's
 * command with that tile.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SelvoMex.App.Views.Imaging
{
    public partial class PatientImagingTab : UserControl
    {
        public PatientImagingTab()
        {
            InitializeComponent();
        }

        private void OnTileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // All four checks must pass; otherwise the event stays unhandled and no viewer opens.
            if (sender is ListBoxItem item
                && item.DataContext is ViewModels.Imaging.PatientImageTile tile
                && DataContext is ViewModels.Imaging.PatientImagingViewModel vm
                && vm.OpenViewerCommand.CanExecute(tile))
            {
                vm.OpenViewerCommand.Execute(tile);
                // Marking the event handled stops the double-click from bubbling further.
                e.Handled = true;
            }
        }
    }
}
