using System.Windows.Input;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>Coordonne le journal (13/1) et ses dialogues modaux (13/6 Modeles, 13/7
/// Compose) : rafraichit le journal quand l'un d'eux aboutit, et relaie la demande du journal
/// (les evenements du journal portent l'action, les dialogues restent independants du journal).
/// Une demande Compose initiee ailleurs (fiche patient par ex.) transite via
/// <see cref="SmsComposeRequestStore"/> pendant l'aller-retour de navigation.</summary>
public sealed class SmsPageViewModel : ViewModelBase
{
    private readonly SmsComposeRequestStore _composeRequests;

    public SmsPageViewModel(
        SmsJournalViewModel journal,
        SmsDialogViewModel dialog,
        SmsTemplatesViewModel templates,
        SmsComposeRequestStore composeRequests)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(templates);
        ArgumentNullException.ThrowIfNull(composeRequests);

        _composeRequests = composeRequests;
        Journal = journal;
        Dialog = dialog;
        Templates = templates;

        journal.ComposeRequested += OnComposeRequested;
        journal.TemplatesRequested += OnTemplatesRequested;
        dialog.Completed += OnCompleted;
        templates.Completed += OnCompleted;
    }

    public SmsJournalViewModel Journal { get; }

    public SmsDialogViewModel Dialog { get; }

    public SmsTemplatesViewModel Templates { get; }

    public override async Task OnNavigatedToAsync()
    {
        // The journal loads first, so a dialog opened from another page appears over current data.
        await Journal.OnNavigatedToAsync();
        // A compose request left by another page, such as the patient record, is handled after
        // navigation.
        if (_composeRequests.Take() is { } request)
        {
            await Dialog.OpenAsync(request.PatientId, request.TemplateCode);
        }
    }

    public override Task OnNavigatedFromAsync() => Journal.OnNavigatedFromAsync();

    /// <summary>
    /// The returned task is not awaited.
    /// </summary>
    private void OnComposeRequested(object? sender, int? patientId) => Dialog.OpenAsync(patientId, null);

    private void OnTemplatesRequested(object? sender, EventArgs e) => Templates.OpenAsync();

    /// <summary>
    /// Completion of either dialog reloads through the journal's command. That command goes through
    /// the same load, which never runs twice at once.
    /// </summary>
    private void OnCompleted(object? sender, EventArgs e) =>
        ((ICommand)Journal.RefreshCommand).Execute(null);
}
