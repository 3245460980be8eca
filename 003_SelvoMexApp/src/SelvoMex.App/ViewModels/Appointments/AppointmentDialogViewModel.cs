/*
 * Drives a full-screen form that creates or edits one appointment. It loads agenda settings and
 * practitioners from the appointments API, searches patients as the user types and validates the
 * form locally. It then sends a create or update request and reacts to the server's double-booking
 * refusal or returned warnings. OpenAsync and OpenForEditAsync each call Reset and then
 * LoadReferenceDataAsync, so the time grid matches the settings loaded for the day shown. The
 * shared flag _isApplyingAppointment stops OnSelectedStartTimeChanged from proposing an end time
 * while values are set in bulk. Once an appointment id is known and the appointment is not
 * cancelled, the form can also emit, render and print a ticket, record that output and show a
 * short toast.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Printing;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Saisie d'un rendez-vous modele <c>M-02</c> servie par
/// <c>SPEC-APP-AGENDA-V1</c> §2.1.1 : une fiche plein ecran superpose a l'agenda,
/// creation ou edition selon le mode ouvert.
/// </summary>
/// <remarks>
/// Les regles de creneau (heures d'ouverture, duree d'une plage) sont fournies par
/// le serveur dans les parametres de l'agenda. Elles servent ici a construire la
/// grille de saisie et a afficher les avis non bloquants ; seule l'API, source unique
/// de la decision, refuse un chevauchement non confirme.
/// </remarks>
public partial class AppointmentDialogViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>Delai de silence avant d'interroger la recherche de patients.</summary>
    internal const int SearchDebounceMilliseconds = 300;

    /// <summary>Patients proposes pendant la saisie : assez pour choisir, sans le poste client.</summary>
    internal const int SuggestionPageSize = 6;

    /// <summary>Longueur minimale d'une saisie avant de proposer des patients.</summary>
    internal const int SuggestionMinimumQueryLength = 2;

    /// <summary>
    /// These keys are resolved through LocalizationService.GetErrorMessage. ValidateLocally returns
    /// the first three, DoubleBookingKey is also compared with the API's error code, and the last
    /// two only feed the past notice and the warning list.
    /// </summary>
    private const string PatientRequiredKey = "ERR_M02_01";
    private const string PractitionerRequiredKey = "ERR_M02_02";
    private const string EndBeforeStartKey = "ERR_M02_03";
    private const string DoubleBookingKey = "ERR_M02_04";
    private const string PastAppointmentKey = "ERR_M02_08";
    private const string OutsideOpeningHoursKey = "ERR_M02_09";
    /// <summary>
    /// Length of the time grid built by BuildTimeOptions: minutes from 00:00 up to, but not
    /// including, the next midnight.
    /// </summary>
    private const int MinutesPerDay = 1440;

    /// <summary>E-ticket non sorti sur papier (SPEC-APP-AGENDA-V1 §2.1.3 ; SPEC-APP-API-V1 §2.2.1 §EMI-004).</summary>
    private const string PrintFailedKey = "ERR_M05_01";

    /// <summary>Duree du bandeau <c>M-28</c> : un rappel bref, sans suite a donner.</summary>
    private const int ToastSeconds = 5;

    /// <summary>
    /// Used until the first successful LoadReferenceDataAsync. With these values the 15-minute
    /// slots give a 96-entry grid and a new start proposes an end 30 minutes later. The
    /// outside-hours warning fires for a start before 08:00, an end after 18:00, or any Friday or
    /// Saturday.
    /// </summary>
    private static AgendaSettingsDto DefaultSettings { get; } = new(
        SlotMinutes: 15,
        DefaultDurationMinutes: 30,
        OpeningTime: new TimeOnly(8, 0),
        ClosingTime: new TimeOnly(18, 0),
        WorkingDays: new[]
        {
            DayOfWeek.Sunday,
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday
        });

    private readonly IAppointmentsApiClient _appointments;
    private readonly IPatientsApiClient _patients;
    private readonly IDocumentsApiClient _documents;
    private readonly ISettingsApiClient _cabinetSettings;
    private readonly IDocumentPreviewRenderer _renderer;
    private readonly IDocumentPrintService _printer;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<AppointmentDialogViewModel> _logger;
    /// <summary>
    /// Restarted on each keystroke by OnPatientSearchTextChanged. Its tick runs
    /// RefreshSuggestionsCommand, so typing leads to a search only after 300 ms without a further
    /// change.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Replaced whole by each successful agenda load and not touched by Reset, so a new dialog
    /// keeps the last loaded settings until its own load succeeds.
    /// </summary>
    private AgendaSettingsDto _settings = DefaultSettings;
    private IReadOnlyList<PractitionerDto> _practitioners = Array.Empty<PractitionerDto>();
    private IReadOnlyList<AppointmentConflictDto> _conflicts = Array.Empty<AppointmentConflictDto>();
    private IReadOnlyList<string> _warningKeys = Array.Empty<string>();
    /// <summary>
    /// Null while creating. ApplyAppointment sets it, reached both from OpenForEditAsync and from a
    /// save that returns warnings. SaveAsync uses it to choose between update and create, and
    /// CanPrintTicket requires it.
    /// </summary>
    private int? _editedAppointmentId;
    private AppointmentStatus _editedStatus = AppointmentStatus.Planned;
    /// <summary>
    /// Set while several schedule fields are assigned together: applying an appointment, rebuilding
    /// the grid or resetting. While it is set, OnSelectedStartTimeChanged leaves the end time
    /// alone.
    /// </summary>
    private bool _isApplyingAppointment;
    /// <summary>
    /// Cabinet logo, kept after the first non-null answer from EnsureLogoAsync; Reset does not
    /// clear it.
    /// </summary>
    private byte[]? _logo;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string titleText = string.Empty;
    [ObservableProperty] private string closeText = string.Empty;
    /// <summary>
    /// ApplyTexts reads this to pick the title. A save that returns warnings sets it to false, so
    /// the same dialog continues as an edit.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsEditMode))] private bool isCreateMode = true;
    [ObservableProperty] private string patientSearchText = string.Empty;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CloseSuggestionsCommand))] private bool isSuggestionsOpen;
    [ObservableProperty] private AppointmentPatientSuggestion? highlightedSuggestion;
    [ObservableProperty] private bool hasNoSuggestion;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasSelectedPatient))] private AppointmentPatientSuggestion? selectedPatient;
    [ObservableProperty] private PractitionerDto? selectedPractitioner;
    [ObservableProperty] private DateTime date;
    [ObservableProperty] private AgendaTimeOption? selectedStartTime;
    [ObservableProperty] private AgendaTimeOption? selectedEndTime;
    [ObservableProperty] private string reason = string.Empty;
    [ObservableProperty] private bool reminderOptIn;
    [ObservableProperty] private AppointmentStatus status = AppointmentStatus.Planned;
    [ObservableProperty] private string statusText = string.Empty;
    /// <summary>
    /// The generated notifications refresh both ticket commands when this flag changes. A change to
    /// the plain field _editedAppointmentId needs NotifyTicketCommands instead.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanPrintTicket))][NotifyCanExecuteChangedFor(nameof(PrintTicketCommand))][NotifyCanExecuteChangedFor(nameof(PreviewTicketCommand))] private bool isCancelled;
    [ObservableProperty] private string cancelReasonText = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanEditSchedule))] private bool isPastAppointment;
    [ObservableProperty] private string pastNoticeText = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsWarningZoneVisible))] private bool isDoubleBookingBlocked;
    [ObservableProperty] private string doubleBookingText = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsWarningZoneVisible))] private bool hasWarnings;
    [ObservableProperty] private bool isSavedNoticeVisible;
    [ObservableProperty] private string savedNoticeText = string.Empty;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private string toastText = string.Empty;
    [ObservableProperty] private string toastNumberText = string.Empty;
    [ObservableProperty] private bool isToastVisible;

    public AppointmentDialogViewModel(
        IAppointmentsApiClient appointments,
        IPatientsApiClient patients,
        IDocumentsApiClient documents,
        ISettingsApiClient cabinetSettings,
        IDocumentPreviewRenderer renderer,
        IDocumentPrintService printer,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        PrintPreviewViewModel printPreview,
        ILogger<AppointmentDialogViewModel> logger)
    {
        _appointments = appointments;
        _patients = patients;
        _documents = documents;
        _cabinetSettings = cabinetSettings;
        _renderer = renderer;
        _printer = printer;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        PrintPreview = printPreview;
        // Assigns the backing field directly, so OnDateChanged and its warning pass do not run
        // during construction. The grid is then built from DefaultSettings.
        date = _clock.Today.ToDateTime(TimeOnly.MinValue);
        BuildTimeOptions();

        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds) };
        _searchDebounceTimer.Tick += OnSearchDebounceTick;
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
        _toastTimer.Tick += OnToastTick;

        // Routes language changes to Receive.
        messenger.Register<AppointmentDialogViewModel, LanguageChangedMessage>(this,
            (r, m) => r.Receive(m));
    }

    /// <summary>Apercu avant impression de l'e-ticket emis a l'enregistrement (<c>M-27</c>).</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    public ObservableCollection<PractitionerDto> Practitioners { get; } = new();
    public ObservableCollection<AgendaTimeOption> TimeOptions { get; } = new();
    public ObservableCollection<AppointmentPatientSuggestion> PatientSuggestions { get; } = new();
    public ObservableCollection<string> WarningTexts { get; } = new();
    public ObservableCollection<string> ConflictTexts { get; } = new();
    public bool HasSelectedPatient => SelectedPatient is not null;
    public bool IsEditMode => !IsCreateMode;
    public bool CanEditSchedule => !IsPastAppointment;
    public bool IsWarningZoneVisible => IsDoubleBookingBlocked || HasWarnings;

    /// <summary>Imprimer le ticket exige un rendez-vous existant, toujours actif : l'impression ne sert pas un rendez-vous annule.</summary>
    public bool CanPrintTicket => _editedAppointmentId is not null && !IsCancelled;

    /// <summary>
    /// Keeps ErrorText equal to the localized message for the current ErrorKey. Receive calls it
    /// again, so an error already on screen follows a language change.
    /// </summary>
    protected override void OnErrorKeyUpdated()
    {
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    /// <summary>
    /// Closes any open suggestion list, then rebuilds time labels, texts and warnings.
    /// BuildTimeOptions keeps the chosen start and end by matching their times in the new grid.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        CloseSuggestions();
        BuildTimeOptions();
        ApplyTexts();
        ApplyWarnings();
        OnErrorKeyUpdated();
    }

    /// <summary>
    /// Starts a creation. Agenda data for the requested day, or today, is loaded before any
    /// preselection, because practitioners and time options only come from that load. A requested
    /// practitioner id missing from the list leaves no selection. With no id, a list of exactly one
    /// practitioner is picked automatically. Setting the start time also proposes an end through
    /// OnSelectedStartTimeChanged, and the patient is looked up last.
    /// </summary>
    public async Task OpenAsync(
        int? patientId = null,
        int? practitionerId = null,
        DateTime? startAt = null)
    {
        Reset();
        IsCreateMode = true;
        IsOpen = true;
        ApplyTexts();
        await LoadReferenceDataAsync(startAt is { } day ? DateOnly.FromDateTime(day) : _clock.Today);
        SelectedPractitioner = practitionerId is { } id
            ? Practitioners.FirstOrDefault(p => p.Id == id)
            : Practitioners.Count == 1 ? Practitioners[0] : null;

        if (startAt is { } defaultStart)
        {
            Date = defaultStart.Date;
            SelectedStartTime = FindTimeOption(TimeOnly.FromDateTime(defaultStart));
        }

        if (patientId is { } selectedPatientId)
            await SelectPatientByIdAsync(selectedPatientId);
    }

    /// <summary>
    /// Starts an edit. If the appointment cannot be fetched, the dialog stays open in edit mode
    /// with the error shown and an empty form. Agenda data for the appointment's day is loaded
    /// before ApplyAppointment, which looks the practitioner and times up in the freshly built
    /// lists.
    /// </summary>
    public async Task OpenForEditAsync(int appointmentId)
    {
        Reset();
        IsCreateMode = false;
        IsOpen = true;
        ApplyTexts();

        AppointmentDto? appointment = null;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            appointment = await _appointments.GetAppointmentAsync(appointmentId);
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        if (appointment is null) return;
        await LoadReferenceDataAsync(DateOnly.FromDateTime(appointment.StartAt));
        ApplyAppointment(appointment);
    }

    /// <summary>Tant que l'apercu couvre la fiche, fermer ou enregistrer reste sans effet.</summary>
    private bool IsCoveredByPreview => PrintPreview.IsOpen;

    [RelayCommand]
    private void Cancel()
    {
        if (IsCoveredByPreview) return;
        Close();
    }

    /// <summary>
    /// A call made while a suggestion list is open only closes that list; a call with no list open
    /// closes the dialog. Neither does anything while the print preview covers the form.
    /// </summary>
    [RelayCommand]
    private void DismissSearch()
    {
        if (IsCoveredByPreview) return;
        if (IsSuggestionsOpen)
        {
            CloseSuggestions();
            return;
        }

        Close();
    }

    /// <summary>
    /// Bound controls follow CanExecute through IsSuggestionsOpen. The class also calls this method
    /// directly, and then it clears the list whatever the state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSuggestionsOpen))]
    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        PatientSuggestions.Clear();
    }

    [RelayCommand]
    private void SelectNextSuggestion() => MoveSuggestion(1);

    [RelayCommand]
    private void SelectPreviousSuggestion() => MoveSuggestion(-1);

    /// <summary>
    /// Uses the suggestion passed by the view, or the highlighted one when no parameter is given.
    /// Nothing happens when neither exists.
    /// </summary>
    [RelayCommand]
    private void ChoosePatient(AppointmentPatientSuggestion? suggestion)
    {
        var patient = suggestion ?? HighlightedSuggestion;
        if (patient is null) return;

        // The selection is set first. When PatientSearchText is then set to the same FullName,
        // OnPatientSearchTextChanged keeps the selection and starts no search.
        SelectedPatient = patient;
        PatientSearchText = patient.FullName;
        CloseSuggestions();
        ErrorKey = null;
    }

    [RelayCommand]
    private void ClearPatient()
    {
        SelectedPatient = null;
        PatientSearchText = string.Empty;
        CloseSuggestions();
    }

    /// <summary>
    /// Searches only when the trimmed text has at least 2 characters, and asks for page 1 with 6
    /// items. HasNoSuggestion lets an open list show an empty result instead of staying hidden.
    /// </summary>
    [RelayCommand]
    private async Task RefreshSuggestionsAsync()
    {
        var searchText = PatientSearchText.Trim();
        if (searchText.Length < SuggestionMinimumQueryLength)
        {
            CloseSuggestions();
            return;
        }

        try
        {
            var page = await _patients.SearchAsync(searchText, 1, SuggestionPageSize);
            // Drops a stale answer. If the text changed while the request was pending, these
            // results no longer match it. Example: 'du' is sent and 'dup' is typed before the
            // answer arrives, so the 'du' results are ignored.
            if (!string.Equals(searchText, PatientSearchText.Trim(), StringComparison.Ordinal)) return;

            PatientSuggestions.Clear();
            foreach (var patient in page.Items)
                PatientSuggestions.Add(ToSuggestion(patient));
            HasNoSuggestion = PatientSuggestions.Count == 0;
            IsSuggestionsOpen = true;
        }
        catch (ApiException exception)
        {
            // A failed search is only logged and closes the list; ErrorKey is left unchanged.
            LogSuggestionsFailed(exception.StatusCode, exception.ErrorCode);
            CloseSuggestions();
        }
    }

    /// <summary>
    /// Normal save. ConfirmDoubleBookingAsync sends the same request with the override flag set,
    /// after the API has refused an overlap.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => SaveAsync(forceDoubleBooking: false);

    [RelayCommand]
    private Task ConfirmDoubleBookingAsync() => SaveAsync(forceDoubleBooking: true);

    /// <summary>
    /// Emits the ticket on the server, renders it with the logo, prints one copy on the preferred
    /// ticket printer, and only then records the print output. A print that does not complete sets
    /// the print-failed error and records nothing. A failure to record is logged without undoing
    /// the print.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintTicket))]
    private async Task PrintTicketAsync()
    {
        if (_editedAppointmentId is not { } appointmentId) return;

        try
        {
            IsBusy = true;
            ErrorKey = null;
            var emission = await _documents.EmitAsync(new DocumentEmissionRequest(
                DocumentType.AppointmentTicket, appointmentId, _localization.CurrentLanguage));
            // EnsureLogoAsync absorbs API failures, so rendering proceeds with a null logo.
            await EnsureLogoAsync();
            var document = _renderer.RenderPdf(emission.Payload, _logo);
            var completed = await _printer.PrintAsync(
                document, _printer.GetPreferredPrinter(DocumentType.AppointmentTicket), copies: 1);
            if (!completed)
            {
                ErrorKey = PrintFailedKey;
                LogTicketPrintFailed(appointmentId, emission.DocumentId);
                return;
            }

            await RecordTicketOutputAsync(emission.DocumentId);
            LogTicketPrinted(appointmentId, emission.DocumentId);
            ShowTicketToast(emission.Number);
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the shared preview for the same ticket. While it is open, IsCoveredByPreview blocks
    /// closing and saving.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrintTicket))]
    private async Task PreviewTicketAsync()
    {
        if (_editedAppointmentId is not { } appointmentId) return;
        await PrintPreview.OpenForEmissionAsync(DocumentType.AppointmentTicket, appointmentId);
    }

    [RelayCommand]
    private void DismissToast()
    {
        _toastTimer.Stop();
        IsToastVisible = false;
        ToastNumberText = string.Empty;
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopping first means one pause in typing yields one search.
        _searchDebounceTimer.Stop();
        RefreshSuggestionsCommand.Execute(null);
    }

    /// <summary>
    /// Local validation runs before any request and reports only the first rule that fails.
    /// </summary>
    private async Task SaveAsync(bool forceDoubleBooking)
    {
        if (IsCoveredByPreview) return;
        var validationError = ValidateLocally();
        if (validationError is not null)
        {
            ErrorKey = validationError;
            return;
        }

        var startAt = BuildStartAt();
        var endAt = BuildEndAt();
        // The null-forgiving operators rely on ValidateLocally having rejected a missing patient
        // or practitioner.
        var patientId = SelectedPatient!.Id;
        var practitionerId = SelectedPractitioner!.Id;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            IsDoubleBookingBlocked = false;
            // An id means update, otherwise create. Both requests carry the same fields, including
            // the double-booking override.
            var result = _editedAppointmentId is { } editedId
                ? await _appointments.UpdateAppointmentAsync(editedId, new UpdateAppointmentRequest(
                    patientId, practitionerId, startAt, endAt, NormalizeReason(), ReminderOptIn,
                    forceDoubleBooking))
                : await _appointments.CreateAppointmentAsync(new CreateAppointmentRequest(
                    patientId, practitionerId, startAt, endAt, NormalizeReason(), ReminderOptIn,
                    forceDoubleBooking));
            LogAppointmentSaved(result.Appointment.Id, forceDoubleBooking);
            ApplySaveResult(result);
        }
        catch (ApiException exception)
        {
            // An overlap refusal is not shown as an error. It raises IsDoubleBookingBlocked in the
            // warning zone, where the user can confirm and resend with the override. Any other
            // error code goes to ErrorKey, and both cases are logged.
            if (string.Equals(exception.ErrorCode, DoubleBookingKey, StringComparison.Ordinal))
            {
                IsDoubleBookingBlocked = true;
                DoubleBookingText = _localization.GetErrorMessage(DoubleBookingKey);
            }
            else
            {
                ErrorKey = exception.ErrorCode;
            }
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// No warnings means the save is complete and the dialog closes. With warnings the dialog stays
    /// open and switches to edit mode on the returned appointment, so a second save updates rather
    /// than creates. It also shows the saved notice and lists the warnings and conflicts.
    /// </summary>
    private void ApplySaveResult(AppointmentSaveResultDto result)
    {
        _warningKeys = result.Warnings;
        _conflicts = result.Conflicts;
        IsDoubleBookingBlocked = false;
        if (_warningKeys.Count == 0)
        {
            Close();
            return;
        }

        _editedAppointmentId = result.Appointment.Id;
        IsCreateMode = false;
        IsSavedNoticeVisible = true;
        ApplyAppointment(result.Appointment);
        ApplyTexts();
        ApplyWarnings();
    }

    /// <summary>Charge le logo du cabinet au premier besoin : son absence ou son echec retombe sur le monogramme (<c>SPEC-APP-API-V1 §11.11.4</c>).</summary>
    private async Task EnsureLogoAsync()
    {
        // A cached logo is reused. A null answer is not kept, so the next print asks the server
        // again.
        if (_logo is not null) return;
        try
        {
            _logo = await _cabinetSettings.GetCabinetLogoAsync();
        }
        catch (ApiException exception)
        {
            // On failure the renderer receives a null logo.
            LogLogoUnavailable(exception.StatusCode);
            _logo = null;
        }
    }

    /// <summary>Un echec de cette trace n'annule pas l'impression deja faite (§SEC-007 : pas de fausse action). Il se journalise seulement.</summary>
    private async Task RecordTicketOutputAsync(int documentId)
    {
        // RecordOutputAsync is only called after a completed print.
        try
        {
            await _documents.RecordOutputAsync(documentId, DocumentOutputKind.Print);
        }
        catch (ApiException exception)
        {
            LogTicketOutputNotRecorded(exception.StatusCode, exception.ErrorCode);
        }
    }

    private void ShowTicketToast(string? number)
    {
        // The toast text is reapplied by ApplyTexts while the toast is visible, so it follows a
        // language change.
        ToastText = _localization.GetString("Appointments_Toast_TicketPrinted");
        ToastNumberText = number ?? string.Empty;
        IsToastVisible = true;
        // Stop then Start restarts the 5-second countdown, so a second print soon after the first
        // gets its full display time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        DismissToast();
    }

    /// <summary>
    /// Checks the patient, then the practitioner, then both times with the end strictly after the
    /// start. The short-circuit means BuildStartAt and BuildEndAt run only when both times are set.
    /// Example: a 10:00 start with a 10:00 end returns the end-before-start key.
    /// </summary>
    private string? ValidateLocally()
    {
        if (SelectedPatient is null) return PatientRequiredKey;
        if (SelectedPractitioner is null) return PractitionerRequiredKey;
        if (SelectedStartTime is null || SelectedEndTime is null || BuildEndAt() <= BuildStartAt())
            return EndBeforeStartKey;
        return null;
    }

    /// <summary>
    /// Both helpers combine the form date with a grid time, and a missing time counts as midnight.
    /// Example: a Date holding 14:30 with a start of 09:15 gives that day at 09:15, because
    /// Date.Date drops the time part.
    /// </summary>
    private DateTime BuildStartAt() => Date.Date + (SelectedStartTime?.Value ?? TimeOnly.MinValue).ToTimeSpan();
    private DateTime BuildEndAt() => Date.Date + (SelectedEndTime?.Value ?? TimeOnly.MinValue).ToTimeSpan();
    /// <summary>
    /// Whitespace-only reasons are sent as null; other reasons are sent trimmed.
    /// </summary>
    private string? NormalizeReason() => string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim();

    /// <summary>
    /// Reads the agenda for a single day to obtain its settings and practitioner list. On failure
    /// the previous settings and lists stay and ErrorKey is set.
    /// </summary>
    private async Task LoadReferenceDataAsync(DateOnly day)
    {
        try
        {
            IsBusy = true;
            ErrorKey = null;
            var agenda = await _appointments.GetAgendaAsync(day, day);
            _settings = agenda.Settings;
            _practitioners = agenda.Practitioners;
            // The grid is built first, so FindTimeOption maps the kept start and end onto the new
            // slot size. Practitioners follow, keeping the current selection by id.
            BuildTimeOptions();
            BuildPractitioners();
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Serves a patient preset by OpenAsync. It builds the same suggestion shape as a search
    /// result, and a lookup failure sets ErrorKey.
    /// </summary>
    private async Task SelectPatientByIdAsync(int patientId)
    {
        try
        {
            var patient = await _patients.GetSummaryAsync(patientId);
            SelectedPatient = new AppointmentPatientSuggestion(
                patient.Id,
                AppointmentTextFormatter.FormatFullName(patient.LastName, patient.FirstName),
                patient.Phone,
                patient.Barcode);
            PatientSearchText = SelectedPatient.FullName;
            CloseSuggestions();
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
    }

    /// <summary>
    /// Copies a loaded or saved appointment into the form. The barcode is not part of the
    /// appointment and is left empty. A practitioner missing from the list leaves no selection, and
    /// off-grid times snap down to an earlier slot. A start before the clock's local now marks the
    /// appointment past, which turns CanEditSchedule off.
    /// </summary>
    private void ApplyAppointment(AppointmentDto appointment)
    {
        // Keeps the loaded end time from being replaced by start plus the default duration.
        _isApplyingAppointment = true;
        try
        {
            _editedAppointmentId = appointment.Id;
            _editedStatus = appointment.Status;
            SelectedPatient = new AppointmentPatientSuggestion(
                appointment.PatientId, appointment.PatientFullName, appointment.PatientPhone, string.Empty);
            PatientSearchText = appointment.PatientFullName;
            SelectedPractitioner = Practitioners.FirstOrDefault(p => p.Id == appointment.PractitionerId);
            Date = appointment.StartAt.Date;
            SelectedStartTime = FindTimeOption(TimeOnly.FromDateTime(appointment.StartAt));
            SelectedEndTime = FindTimeOption(TimeOnly.FromDateTime(appointment.EndAt));
            Reason = appointment.Reason ?? string.Empty;
            ReminderOptIn = appointment.ReminderOptIn;
            IsCancelled = appointment.Status == AppointmentStatus.Cancelled;
            CancelReasonText = AppointmentTextFormatter.FormatOptional(_localization, appointment.CancelReason);
            IsPastAppointment = appointment.StartAt < _clock.LocalNow;
        }
        finally
        {
            _isApplyingAppointment = false;
        }
        ApplyTexts();
        ApplyWarnings();
        // The id changed in a plain field, so the ticket commands are refreshed by hand.
        NotifyTicketCommands();
    }

    /// <summary>Rejoue l'evaluation des commandes d'impression apres un changement d'etat qu'elle lit (<c>[NotifyCanExecuteChangedFor]</c> le fait deja pour les changements d'etat naturels).</summary>
    private void NotifyTicketCommands()
    {
        OnPropertyChanged(nameof(CanPrintTicket));
        PrintTicketCommand.NotifyCanExecuteChanged();
        PreviewTicketCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Recomputes texts that depend on language or mode. Status is copied from _editedStatus here,
    /// so it changes only when texts are reapplied.
    /// </summary>
    private void ApplyTexts()
    {
        TitleText = _localization.GetString(IsCreateMode
            ? "Appointments_Dialog_NewTitle"
            : "Appointments_Dialog_EditTitle");
        // After a save with warnings the saved notice is visible, and the button reads close
        // instead of cancel.
        CloseText = _localization.GetString(IsSavedNoticeVisible ? "Common_Close" : "Common_Cancel");
        SavedNoticeText = _localization.GetString("Appointments_Dialog_SavedNotice");
        Status = _editedStatus;
        StatusText = AppointmentTextFormatter.FormatStatus(_localization, _editedStatus);
        PastNoticeText = _localization.GetErrorMessage(PastAppointmentKey);
        DoubleBookingText = _localization.GetErrorMessage(DoubleBookingKey);
        if (IsToastVisible) ToastText = _localization.GetString("Appointments_Toast_TicketPrinted");
    }

    /// <summary>
    /// Warning keys from the last save are shown as the server returned them. The local
    /// opening-hours check is added only when the server sent none. Conflicts are formatted as time
    /// range, patient and practitioner. Date and time changes call this, so the local warning
    /// follows the form as it is edited.
    /// </summary>
    private void ApplyWarnings()
    {
        WarningTexts.Clear();
        ConflictTexts.Clear();
        foreach (var warningKey in _warningKeys)
            WarningTexts.Add(_localization.GetErrorMessage(warningKey));
        if (_warningKeys.Count == 0 && !IsWithinWorkingHours())
            WarningTexts.Add(_localization.GetErrorMessage(OutsideOpeningHoursKey));
        foreach (var conflict in _conflicts)
        {
            ConflictTexts.Add(_localization.GetFormattedString(
                "Appointments_Dialog_ConflictItem",
                AppointmentTextFormatter.FormatTimeRange(_localization, conflict.StartAt, conflict.EndAt),
                conflict.PatientFullName,
                conflict.PractitionerName));
        }
        HasWarnings = WarningTexts.Count > 0;
    }

    private bool IsWithinWorkingHours()
    {
        // An unset start or end counts as within hours, so an incomplete form shows no hours
        // warning. Example with the defaults: a Monday from 17:30 to 18:00 passes because the end
        // may equal closing time, 17:45 to 18:15 fails, and any Friday fails.
        if (SelectedStartTime is not { } start || SelectedEndTime is not { } end) return true;
        return _settings.WorkingDays.Contains(Date.DayOfWeek)
            && start.Value >= _settings.OpeningTime
            && end.Value <= _settings.ClosingTime;
    }

    /// <summary>
    /// Rebuilds the full-day grid from 00:00 in steps of SlotMinutes, flagging times from opening
    /// to closing inclusive. Math.Max keeps the loop finite for a zero or negative slot size.
    /// Example: 15-minute slots give 96 options, with 08:00 and 18:00 both flagged.
    /// </summary>
    private void BuildTimeOptions()
    {
        var start = SelectedStartTime?.Value;
        var end = SelectedEndTime?.Value;
        var slotMinutes = Math.Max(1, _settings.SlotMinutes);
        TimeOptions.Clear();
        for (var minute = 0; minute < MinutesPerDay; minute += slotMinutes)
        {
            var time = TimeOnly.MinValue.AddMinutes(minute);
            TimeOptions.Add(new AgendaTimeOption(
                time,
                AppointmentTextFormatter.FormatTime(time),
                time >= _settings.OpeningTime && time <= _settings.ClosingTime));
        }

        // The previous start and end are re-selected by time under the guard, so rebuilding the
        // grid does not replace the user's end time with a default-duration proposal.
        _isApplyingAppointment = true;
        try
        {
            SelectedStartTime = start is { } startValue ? FindTimeOption(startValue) : null;
            SelectedEndTime = end is { } endValue ? FindTimeOption(endValue) : null;
        }
        finally
        {
            _isApplyingAppointment = false;
        }
    }

    /// <summary>
    /// Keeps the selected practitioner by id; if that id is absent from the new list, the selection
    /// becomes null.
    /// </summary>
    private void BuildPractitioners()
    {
        var selectedId = SelectedPractitioner?.Id;
        Practitioners.Clear();
        foreach (var practitioner in _practitioners) Practitioners.Add(practitioner);
        SelectedPractitioner = selectedId is { } id ? Practitioners.FirstOrDefault(p => p.Id == id) : null;
    }

    /// <summary>
    /// Returns the exact slot, else the latest slot not after the time, else the first slot; it
    /// returns null only when the grid is empty. Example: with 15-minute slots, 09:10 gives 09:00.
    /// </summary>
    private AgendaTimeOption? FindTimeOption(TimeOnly time)
    {
        if (TimeOptions.Count == 0) return null;
        return TimeOptions.FirstOrDefault(option => option.Value == time)
               ?? TimeOptions.LastOrDefault(option => option.Value <= time)
               ?? TimeOptions[0];
    }

    /// <summary>
    /// Moves the highlight with wrap-around. Example with 3 suggestions and none highlighted: next
    /// gives index 0 and previous gives index 2. Next from index 2 returns to 0.
    /// </summary>
    private void MoveSuggestion(int offset)
    {
        if (!IsSuggestionsOpen || PatientSuggestions.Count == 0) return;
        var currentIndex = HighlightedSuggestion is null
            ? -1
            : PatientSuggestions.IndexOf(HighlightedSuggestion);
        var nextIndex = currentIndex + offset;
        if (nextIndex < 0) nextIndex = PatientSuggestions.Count - 1;
        else if (nextIndex >= PatientSuggestions.Count) nextIndex = 0;
        HighlightedSuggestion = PatientSuggestions[nextIndex];
    }

    private static AppointmentPatientSuggestion ToSuggestion(PatientListItemDto patient) => new(
        patient.Id,
        AppointmentTextFormatter.FormatFullName(patient.LastName, patient.FirstName),
        patient.Phone,
        patient.Barcode);

    /// <summary>
    /// Stops both timers so no search or toast tick fires after the dialog hides. The form data
    /// stays until the next Reset.
    /// </summary>
    private void Close()
    {
        _searchDebounceTimer.Stop();
        DismissToast();
        IsOpen = false;
    }

    /// <summary>
    /// Clears per-appointment state before each open, setting the schedule fields under
    /// _isApplyingAppointment. It ends with NotifyTicketCommands because _editedAppointmentId was
    /// cleared. The agenda settings and practitioner list are kept.
    /// </summary>
    private void Reset()
    {
        _searchDebounceTimer.Stop();
        DismissToast();
        _editedAppointmentId = null;
        _editedStatus = AppointmentStatus.Planned;
        _warningKeys = Array.Empty<string>();
        _conflicts = Array.Empty<AppointmentConflictDto>();

        _isApplyingAppointment = true;
        try
        {
            SelectedPatient = null;
            PatientSearchText = string.Empty;
            SelectedPractitioner = null;
            Date = _clock.Today.ToDateTime(TimeOnly.MinValue);
            SelectedStartTime = null;
            SelectedEndTime = null;
        }
        finally
        {
            _isApplyingAppointment = false;
        }

        Reason = string.Empty;
        ReminderOptIn = false;
        IsPastAppointment = false;
        IsCancelled = false;
        CancelReasonText = string.Empty;
        IsDoubleBookingBlocked = false;
        IsSavedNoticeVisible = false;
        HasWarnings = false;
        WarningTexts.Clear();
        ConflictTexts.Clear();
        CloseSuggestions();
        ErrorKey = null;
        NotifyTicketCommands();
    }

    /// <summary>
    /// Text that differs from the selected patient's FullName drops the selection, and trimmed text
    /// shorter than 2 characters closes the list. The debounce restarts only when no patient
    /// remains selected, so setting the text to a chosen patient's name starts no search.
    /// </summary>
    partial void OnPatientSearchTextChanged(string value)
    {
        if (SelectedPatient is not null && !string.Equals(value, SelectedPatient.FullName, StringComparison.Ordinal))
            SelectedPatient = null;

        if (value.Trim().Length < SuggestionMinimumQueryLength)
            CloseSuggestions();

        _searchDebounceTimer.Stop();
        if (SelectedPatient is not null) return;
        _searchDebounceTimer.Start();
    }

    /// <summary>
    /// Closing the list also clears the highlight and the empty-result flag, so a reopened list
    /// starts with neither.
    /// </summary>
    partial void OnIsSuggestionsOpenChanged(bool value)
    {
        if (!value)
        {
            HighlightedSuggestion = null;
            HasNoSuggestion = false;
        }
    }

    partial void OnDateChanged(DateTime value)
    {
        ApplyWarnings();
    }

    /// <summary>
    /// Proposes an end at start plus the default duration, snapped to the grid. Example: 09:00 with
    /// 30 minutes gives 09:30. TimeOnly.AddMinutes wraps past midnight, so 23:45 gives 00:15, and
    /// ValidateLocally then reports the end as before the start.
    /// </summary>
    partial void OnSelectedStartTimeChanged(AgendaTimeOption? value)
    {
        if (_isApplyingAppointment || value is null) return;
        var proposedEnd = value.Value.AddMinutes(_settings.DefaultDurationMinutes);
        SelectedEndTime = FindTimeOption(proposedEnd);
        ApplyWarnings();
    }

    partial void OnSelectedEndTimeChanged(AgendaTimeOption? value)
    {
        ApplyWarnings();
    }

    /// <summary>
    /// The bodies of these partial methods are generated from their LoggerMessage attributes. They
    /// log status codes, error codes and ids, with no patient name or other form text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Rendez-vous {AppointmentId} enregistre (double-booking force : {Forced})")]
    private partial void LogAppointmentSaved(int appointmentId, bool forced);

    [LoggerMessage(EventId = 5311, Level = LogLevel.Information,
        Message = "E-ticket du rendez-vous {AppointmentId} imprime (document {DocumentId})")]
    private partial void LogTicketPrinted(int appointmentId, int documentId);

    [LoggerMessage(EventId = 5312, Level = LogLevel.Warning,
        Message = "Sortie papier de l'e-ticket refusee : rendez-vous {AppointmentId}, document {DocumentId}")]
    private partial void LogTicketPrintFailed(int appointmentId, int documentId);

    [LoggerMessage(EventId = 5313, Level = LogLevel.Debug,
        Message = "Logo du cabinet indisponible (HTTP {StatusCode}) : repli sur le monogramme")]
    private partial void LogLogoUnavailable(int statusCode);

    [LoggerMessage(EventId = 5314, Level = LogLevel.Warning,
        Message = "Sortie d'e-ticket non journalisee ({StatusCode}, {ErrorCode})")]
    private partial void LogTicketOutputNotRecorded(int statusCode, string? errorCode);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API rendez-vous en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Recherche de patient en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogSuggestionsFailed(int statusCode, string? errorCode);
}
