/*
 * Drives a send-SMS dialog. OpenAsync resets the form, loads the active templates into an option
 * list headed by a free-text entry, and can look up a patient whose phone then fills the number
 * field. Typing in the patient search starts a search for suggestions without awaiting it.
 * Template, language and body changes rewrite the body text, its flow direction and the segment
 * counter, and the phone, body and segment-limit changes make the queue command re-check CanQueue.
 * QueueAsync sends either a template code or the free body, never both, and API failures are
 * logged with their error code rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>ViewModel of the send-SMS dialog — local rules in <see cref="SmsRules"/>, backend sends.</summary>
public sealed partial class SmsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Only the first page is requested, so at most this many suggestions are shown.
    /// </summary>
    private const int SuggestionPageSize = 8;

    private readonly ISmsApiClient _sms;
    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly ILogger<SmsDialogViewModel> _logger;
    /// <summary>
    /// Emptied when loading fails, so the option list still holds the free-text entry.
    /// </summary>
    private IReadOnlyList<SmsTemplateDto> _templates = [];
    /// <summary>
    /// True only while SelectPatient writes PhoneNumber, letting OnPhoneNumberChanged tell that
    /// fill apart from user edits.
    /// </summary>
    private bool _isFillingFromPatient;

    public SmsDialogViewModel(
        ISmsApiClient sms,
        IPatientsApiClient patients,
        LocalizationService localization,
        ILogger<SmsDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(localization);
        _sms = sms;
        _patients = patients;
        _localization = localization;
        _logger = logger;
        // The initial empty Body never raises OnBodyChanged, so the counter and segment flag are
        // computed here once.
        UpdateCounter();
    }

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string patientSearch = string.Empty;
    [ObservableProperty] private ObservableCollection<SmsPatientSuggestion> suggestions = [];
    [ObservableProperty] private bool areSuggestionsOpen;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPatient))] private SmsPatientSuggestion? selectedPatient;
    /// <summary>Telephone number — submitted as-is.</summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(QueueCommand))] private string phoneNumber = string.Empty;
    [ObservableProperty] private bool isPhoneValid;
    [ObservableProperty] private ObservableCollection<SmsTemplateOption> templateOptions = [];
    [ObservableProperty] private SmsTemplateOption? selectedTemplate;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsFrench), nameof(IsArabic))] private Language language = Language.Fr;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(QueueCommand))] private string body = string.Empty;
    [ObservableProperty] private FlowDirection bodyFlowDirection = FlowDirection.LeftToRight;
    [ObservableProperty] private string counterText = string.Empty;
    /// <summary>
    /// The generated setters run OnPhoneNumberChanged before re-querying the command, so
    /// IsPhoneValid is already current when CanQueue runs.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(QueueCommand))] private bool exceedsSegmentLimit;
    [ObservableProperty] private string? errorMessage;

    /// <summary>Raised when the SMS was queued.</summary>
    public event EventHandler? Completed;

    public bool HasPatient => SelectedPatient is not null;

    public bool IsFrench => Language == Language.Fr;

    public bool IsArabic => Language == Language.Ar;

    /// <summary>Opens the dialog, optionally tied to a patient, with a message model optionally preselected.</summary>
    public async Task OpenAsync(int? patientId, string? templateCode = null)
    {
        // Setting PatientSearch to empty goes through OnPatientSearchChanged, which clears and
        // closes the suggestions.
        Title = _localization.GetString("Sms_Dialog_Title");
        ErrorMessage = null;
        PatientSearch = string.Empty;
        Suggestions = [];
        AreSuggestionsOpen = false;
        SelectedPatient = null;
        PhoneNumber = string.Empty;
        Body = string.Empty;
        Language = Language.Fr;
        // The dialog opens before the awaits, so it is visible while templates and the patient
        // load.
        IsOpen = true;

        await LoadTemplatesAsync(templateCode);

        if (patientId.HasValue)
        {
            // If this lookup fails it is only logged, and the dialog stays open with no patient.
            await SelectPatientByIdAsync(patientId.Value);
        }
    }

    [RelayCommand]
    private void UseFrench() => Language = Language.Fr;

    [RelayCommand]
    private void UseArabic() => Language = Language.Ar;

    [RelayCommand]
    private void Cancel()
    {
        IsOpen = false;
        AreSuggestionsOpen = false;
    }

    [RelayCommand]
    private void ClearPatient()
    {
        SelectedPatient = null;
        PatientSearch = string.Empty;
    }

    [RelayCommand]
    private void SelectPatient(SmsPatientSuggestion? suggestion)
    {
        // A null command parameter is ignored.
        if (suggestion is null)
        {
            return;
        }

        SelectedPatient = suggestion;
        // SelectedPatient is set first, so the search handler sees a chosen patient and clears
        // suggestions instead of searching on the display name.
        PatientSearch = suggestion.DisplayName;
        AreSuggestionsOpen = false;
        _isFillingFromPatient = true;
        try
        {
            PhoneNumber = suggestion.Phone;
        }
        finally
        {
            _isFillingFromPatient = false;
        }

        // With a blank phone the ERR_M13_02 message is shown; otherwise any earlier error is
        // cleared.
        ErrorMessage = string.IsNullOrWhiteSpace(suggestion.Phone) ? _localization.GetErrorMessage("ERR_M13_02") : null;
    }

    [RelayCommand(CanExecute = nameof(CanQueue))]
    private async Task QueueAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            // When the free option or no option is selected, the code is null and the typed body
            // is sent instead.
            var templateCode = SelectedTemplate is { IsFree: false } template ? template.Code : null;
            await _sms.QueueAsync(new QueueSmsRequest(
                SelectedPatient?.Id, PhoneNumber, templateCode,
                templateCode is null ? Body : null,
                Language));
            // The dialog closes and Completed is raised only after the call returns; exceptions
            // other than ApiException propagate, with IsBusy still reset.
            IsOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // On a refusal the dialog stays open and shows the resolved message.
            ErrorMessage = SmsText.ResolveError(_localization, ex);
            LogQueueRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Requires a valid phone, a body within the segment limit, and either a real template or a
    /// non-empty body. For example, the free option with an empty body gives false.
    /// </summary>
    private bool CanQueue() => IsPhoneValid && !ExceedsSegmentLimit
        && (SelectedTemplate is { IsFree: false } || Body.Length > 0);

    private void UpdateCounter()
    {
        CounterText = SmsText.FormatSegmentCounter(_localization, Body);
        ExceedsSegmentLimit = SmsRules.ExceedsSegmentLimit(Body);
    }

    private async Task LoadTemplatesAsync(string? preselectedCode)
    {
        try
        {
            // Templates are fetched again on every open.
            _templates = await _sms.GetTemplatesAsync();
        }
        catch (ApiException ex)
        {
            _templates = [];
            LogTemplatesFailed(ex.ErrorCode);
        }

        // The free entry always comes first, so TemplateOptions[0] exists for the fallback below.
        var options = new ObservableCollection<SmsTemplateOption>
        {
            SmsTemplateOption.Free(_localization.GetString("Sms_Dialog_TemplateNone")),
        };
        // Inactive templates are left out of the choices.
        foreach (var template in _templates.Where(t => t.IsActive))
        {
            options.Add(SmsTemplateOption.From(template));
        }

        TemplateOptions = options;
        // An unknown or null code falls back to the free entry. Assigning SelectedTemplate runs
        // OnSelectedTemplateChanged, which fills Body for the current language.
        SelectedTemplate = (preselectedCode is not null
            ? TemplateOptions.FirstOrDefault(o => o.Code == preselectedCode) : null)
            ?? TemplateOptions[0];
    }

    private async Task SelectPatientByIdAsync(int patientId)
    {
        try
        {
            var patient = await _patients.GetSummaryAsync(patientId);
            SelectPatient(SmsPatientSuggestion.From(patient));
        }
        catch (ApiException ex)
        {
            LogPatientFailed(patientId, ex.ErrorCode);
        }
    }

    /// <summary>
    /// The search task is discarded and not awaited.
    /// </summary>
    partial void OnPatientSearchChanged(string value) => _ = SearchPatientsAsync(value);

    private async Task SearchPatientsAsync(string query)
    {
        // Example: "a" only clears the list, while "ab" searches. Once a patient is selected,
        // further typing never searches.
        if (SelectedPatient is not null || string.IsNullOrWhiteSpace(query) || query.Length < 2)
        {
            Suggestions = [];
            AreSuggestionsOpen = false;
            return;
        }

        try
        {
            var page = await _patients.SearchAsync(query, 1, SuggestionPageSize);
            var suggestions = new ObservableCollection<SmsPatientSuggestion>();
            foreach (var suggestion in page.Items.Select(SmsPatientSuggestion.From))
            {
                suggestions.Add(suggestion);
            }

            Suggestions = suggestions;
            // The popup opens only when the page has results.
            AreSuggestionsOpen = Suggestions.Count > 0;
        }
        catch (ApiException ex)
        {
            Suggestions = [];
            AreSuggestionsOpen = false;
            LogSearchFailed(ex.ErrorCode);
        }
    }

    partial void OnPhoneNumberChanged(string value)
    {
        // The phone counts as valid when SmsRules.NormalizePhone returns non-null.
        IsPhoneValid = SmsRules.NormalizePhone(value) is not null;
        // For a selected patient, a user edit that leaves an invalid number clears the current
        // error message.
        if (!_isFillingFromPatient && SelectedPatient is not null && !IsPhoneValid)
        {
            ErrorMessage = null;
        }
    }

    partial void OnSelectedTemplateChanged(SmsTemplateOption? value)
    {
        if (value is { IsFree: false })
        {
            // A real template overwrites the body with its French or Arabic text. The free option
            // leaves the typed body unchanged.
            Body = Language == Language.Ar ? value.BodyAr : value.BodyFr;
        }

        UpdateCounter();
    }

    partial void OnLanguageChanged(Language value)
    {
        if (SelectedTemplate is { IsFree: false } template)
        {
            // Switching language swaps the template text; a free-text body is kept as typed.
            Body = value == Language.Ar ? template.BodyAr : template.BodyFr;
        }

        UpdateCounter();
    }

    partial void OnBodyChanged(string value)
    {
        // The direction is derived from the text by SmsText, then the counter and limit are
        // refreshed.
        BodyFlowDirection = SmsText.ResolveFlowDirection(value);
        UpdateCounter();
    }

    /// <summary>
    /// Every failure logs only the error code, plus the patient id for lookups.
    /// </summary>
    [LoggerMessage(EventId = 4310, Level = LogLevel.Warning, Message = "Mise en file du SMS refusee ({ErrorCode})")]
    private partial void LogQueueRefused(string errorCode);

    [LoggerMessage(EventId = 4311, Level = LogLevel.Warning, Message = "Chargement des modeles SMS refuse ({ErrorCode})")]
    private partial void LogTemplatesFailed(string errorCode);

    [LoggerMessage(EventId = 4312, Level = LogLevel.Warning, Message = "Lecture du patient {PatientId} refusee ({ErrorCode})")]
    private partial void LogPatientFailed(int patientId, string errorCode);

    [LoggerMessage(EventId = 4313, Level = LogLevel.Warning, Message = "Recherche patient refusee ({ErrorCode})")]
    private partial void LogSearchFailed(string errorCode);
}
