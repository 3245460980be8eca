/*
 * Code-behind for two controls, the backup settings view and the restore wizard dialog, each only
 * loading its XAML.
 */
using System.Windows.Controls;

namespace SelvoMex.App.Views.Backups;

public partial class BackupsSettingsView : UserControl
{
    public BackupsSettingsView()
    {
        InitializeComponent();
    }
}

public partial class RestoreWizardDialog : UserControl
{
    public RestoreWizardDialog()
    {
        InitializeComponent();
    }
}
