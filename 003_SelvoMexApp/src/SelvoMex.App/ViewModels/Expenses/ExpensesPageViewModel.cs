/*
 * Composes the expense page from a journal, an edit dialog and a settings overlay, and connects
 * them through events. Journal requests open the dialog or the settings. When either overlay
 * reports completion, the journal refreshes. Navigation is forwarded only to the journal.
 */
using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Expenses;

public sealed class ExpensesPageViewModel : ViewModelBase
{
    public ExpensesPageViewModel(ExpenseJournalViewModel journal, ExpenseDialogViewModel dialog,
        ExpenseSettingsViewModel settings)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(settings);

        Journal = journal;
        Dialog = dialog;
        Settings = settings;
        journal.EditRequested += OnEditRequested;
        journal.ReferentialsRequested += OnReferentialsRequested;
        dialog.Completed += OnOverlayCompleted;
        settings.Completed += OnOverlayCompleted;
    }

    public ExpenseJournalViewModel Journal { get; }
    public ExpenseDialogViewModel Dialog { get; }
    public ExpenseSettingsViewModel Settings { get; }

    public override Task OnNavigatedToAsync() => Journal.OnNavigatedToAsync();

    public override Task OnNavigatedFromAsync() => Journal.OnNavigatedFromAsync();

    /// <summary>
    /// Event handlers return void, so the task from OpenAsync is discarded. The expense id, which
    /// may be null, is passed through unchanged.
    /// </summary>
    private void OnEditRequested(object? sender, int? expenseId) => Dialog.OpenAsync(expenseId);

    private void OnReferentialsRequested(object? sender, EventArgs e) => Settings.OpenAsync();

    /// <summary>
    /// Both overlays share this handler, so completing either one reloads the journal through its
    /// refresh command.
    /// </summary>
    private void OnOverlayCompleted(object? sender, EventArgs e)
        => Journal.RefreshCommand.Execute(null);
}
