/*
 * Backs an overlay that lists SMS templates and lets users with write access to module M13 create
 * or edit them. OpenAsync loads the rows, and NewTemplate or Edit fills the Edit* fields from
 * blank values or from the selected row. Each change to a body re-renders both language previews
 * with fixed sample values and recomputes the segment counters and limit flag. SaveAsync sends the
 * edit fields as one request, then closes the editor, reloads the list and raises Completed. API
 * failures become a localized ErrorMessage plus a log entry that holds only codes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using Microsoft.Extensions.Logging;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>Carnet 4, M13 — repertoire des modeles SMS (overlay local, pas d'onglet).</summary>
public sealed partial class SmsTemplatesViewModel : ViewModelBase
{
    private const string SmsModule = "M13";
    private readonly ISmsApiClient _sms;
    private readonly LocalizationService _localization;
    private readonly ILogger<SmsTemplatesViewModel> _logger;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private ObservableCollection<SmsTemplateRow> _rows = new();
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditCommand))] private SmsTemplateRow? _selectedRow;

    /// <summary>Admin (M13 W) uniquement — jamais le role (B7).</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NewTemplateCommand), nameof(EditCommand), nameof(SaveCommand))]
    private bool _canWrite;

    // Edition
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// Null means the next save creates a template; a value means it updates the row with that id.
    /// </summary>
    [ObservableProperty] private int? _editingId;
    [ObservableProperty] private string _editCode = string.Empty;
    /// <summary>
    /// Only NewTemplate sets this true, so an existing template's code cannot be changed from the
    /// editor.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCodeReadOnly))] private bool _isCodeEditable = true;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editBodyFr = string.Empty;
    [ObservableProperty] private string _editBodyAr = string.Empty;
    [ObservableProperty] private bool _editIsActive = true;

    // Apercu (valeurs d'exemple autorisees par G2.B6).
    [ObservableProperty] private string _previewFr = string.Empty;
    [ObservableProperty] private string _previewAr = string.Empty;
    [ObservableProperty] private string _counterFr = string.Empty;
    [ObservableProperty] private string _counterAr = string.Empty;
    /// <summary>
    /// True when either resolved preview exceeds the segment limit, not only the one being typed.
    /// </summary>
    [ObservableProperty] private bool _exceedsSegmentLimit;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Raised only after a save succeeds, and after the list has been reloaded.
    /// </summary>
    public event EventHandler? Completed;

    public bool IsCodeReadOnly => !IsCodeEditable;

    public SmsTemplatesViewModel(
        ISmsApiClient sms, ISessionService session, LocalizationService localization, ILogger<SmsTemplatesViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        _sms = sms;
        _localization = localization;
        _logger = logger;
        // Read once here, so a change of access level during the session does not reach the
        // commands.
        CanWrite = session.GetAccessLevel(SmsModule) == AccessLevel.Write;
    }

    public async Task OpenAsync()
    {
        IsOpen = true;
        IsEditing = false;
        ErrorMessage = null;
        // Reloading on every open means Rows always reflects the server, even after a previous
        // Close.
        await LoadAsync();
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        IsEditing = false;
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void NewTemplate()
    {
        EditingId = null;
        EditCode = string.Empty;
        IsCodeEditable = true;
        EditName = string.Empty;
        EditBodyFr = string.Empty;
        EditBodyAr = string.Empty;
        EditIsActive = true;
        ErrorMessage = null;
        IsEditing = true;
        // Setting the bodies raises the change hooks only when their value differs, so this call
        // makes sure the previews are rebuilt even when the bodies were already empty.
        RefreshPreviews();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit()
    {
        var row = SelectedRow;
        if (row is null) return;
        EditingId = row.Id;
        EditCode = row.Code;
        // Locks the code field; the code travels unchanged into the save request.
        IsCodeEditable = false;
        EditName = row.Name;
        EditBodyFr = row.BodyFr;
        EditBodyAr = row.BodyAr;
        EditIsActive = row.IsActive;
        ErrorMessage = null;
        IsEditing = true;
        // Same reason as in NewTemplate: a body equal to the previous one triggers no hook.
        RefreshPreviews();
    }

    /// <summary>
    /// Re-evaluated whenever SelectedRow or CanWrite changes, through their
    /// NotifyCanExecuteChangedFor attributes.
    /// </summary>
    private bool CanEdit() => CanWrite && SelectedRow is not null;

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        ErrorMessage = null;
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task SaveAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            await _sms.SaveTemplateAsync(new SaveSmsTemplateRequest(
                EditingId, EditCode, EditName, EditBodyFr, EditBodyAr, EditIsActive));
            // Closing the editor before the reload means that a failed reload still leaves the
            // editor closed, and Completed is still raised.
            IsEditing = false;
            await LoadAsync();
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // On an ApiException the editor stays open with the user's input intact. Other
            // exceptions propagate, and the finally block still clears IsBusy.
            ErrorMessage = SmsText.ResolveError(_localization, ex);
            LogSaveRefused(EditCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---------- apercu ----------

    partial void OnEditBodyFrChanged(string value) => RefreshPreviews();
    partial void OnEditBodyArChanged(string value) => RefreshPreviews();

    private void RefreshPreviews()
    {
        var values = SampleValues();
        // Placeholders are replaced by sample values, so the counters measure the length of a
        // realistic message, not the raw template.
        PreviewFr = SmsRules.Resolve(EditBodyFr, values);
        PreviewAr = SmsRules.Resolve(EditBodyAr, values);
        CounterFr = SmsText.FormatSegmentCounter(_localization, PreviewFr);
        CounterAr = SmsText.FormatSegmentCounter(_localization, PreviewAr);
        ExceedsSegmentLimit = SmsRules.ExceedsSegmentLimit(PreviewFr) || SmsRules.ExceedsSegmentLimit(PreviewAr);
    }

    /// <summary>
    /// Lookups in this dictionary use ordinal comparison, so a key whose case differs from these
    /// keys matches none of them.
    /// </summary>
    private static Dictionary<string, string> SampleValues() => new(StringComparer.Ordinal)
    {
        ["PatientName"] = "EXEMPLE Patient Test",
        ["Date"] = "20/08/2026",
        ["Time"] = "09:30",
        ["Balance"] = "125 000,00 DA",
        ["ClinicName"] = "Clinique Exemple Centre",
        ["ClinicPhone"] = "0500 00 00 00",
    };

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var items = await _sms.GetTemplatesAsync();
            // Replaces the whole collection instead of mutating it. On failure the previous rows
            // are kept.
            Rows = new ObservableCollection<SmsTemplateRow>(items.Select(m => SmsTemplateRow.From(_localization, m)));
        }
        catch (ApiException ex)
        {
            ErrorMessage = SmsText.ResolveError(_localization, ex);
            LogLoadFailed(ex.ErrorCode);
        }
        finally
        {
            // When called from SaveAsync this clears IsBusy before the save has fully finished.
            IsBusy = false;
        }
    }

    // ERR-3 : journal des refus, jamais de contenu utilisateur (code modele, resultat de resolve).
    [LoggerMessage(EventId = 4320, Level = LogLevel.Warning, Message = "Chargement des modeles SMS refuse ({ErrorCode})")]
    private partial void LogLoadFailed(string errorCode);

    /// <summary>
    /// Logs only the template code and the error code, never the bodies or resolved previews.
    /// </summary>
    [LoggerMessage(EventId = 4321, Level = LogLevel.Warning, Message = "Enregistrement du modele {Code} refuse ({ErrorCode})")]
    private partial void LogSaveRefused(string code, string errorCode);
}
