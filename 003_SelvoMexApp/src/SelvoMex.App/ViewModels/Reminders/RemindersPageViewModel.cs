using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// Page-level composition root for the Reminders module.
///
/// Combines the list with the form <see cref="ReminderDialogViewModel"/>:
/// the row Edit action opens it for edit, and a completed dialog refreshes the list.
/// </summary>
public sealed class RemindersPageViewModel : ViewModelBase
{
    /// <summary>
    /// Wires the list edit action to the dialog and the dialog-completed signal back to the
    /// list. <paramref name="list"/> owns data, <paramref name="dialog"/> owns the form.
    /// </summary>
    // Subscribes to dialog Completed so the list refreshes automatically
    public RemindersPageViewModel(ReminderListViewModel list, ReminderDialogViewModel dialog)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(dialog);

        List = list;
        Dialog = dialog;

        // The handlers reference this page, so the list and the dialog keep it reachable for as
        // long as they live.
        list.EditRequested += OnEditRequested;
        dialog.Completed += OnDialogCompleted;
    }

    /// <summary>Reminder grid, filters and data loading.</summary>
    public ReminderListViewModel List { get; }

    /// <summary>Shared create/edit form for reminder metadata.</summary>
    public ReminderDialogViewModel Dialog { get; }

    // Navigation is delegated to List
    public override Task OnNavigatedToAsync()
    {
        // Only the list gets navigation callbacks. The dialog is never notified.
        return List.OnNavigatedToAsync();
    }

    public override Task OnNavigatedFromAsync()
    {
        return List.OnNavigatedFromAsync();
    }

    // args: row the user asked to edit; open the shared dialog in edit mode
    private void OnEditRequested(object? sender, ReminderRow row)
    {
        // One dialog instance is reused for every edit, so Open must reset any state left from the
        // previous edit.
        Dialog.Open(row);
    }

    // Refresh list after the dialog completes
    private void OnDialogCompleted(object? sender, EventArgs e)
    {
        // The refresh is started without awaiting it and ignores the null parameter. It runs every
        // time Completed is raised.
        List.RefreshCommand.Execute(null);
    }
}
