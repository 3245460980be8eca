/*
 * Drives a dialog that adds a patient to the waiting queue, opened by hand or proposed
 * automatically when an appointment started on this workstation turns to Arrived. Each edit of the
 * search text restarts a debounce timer whose tick runs a one-page patient search and fills the
 * suggestion list. Choosing a suggestion, or opening with a known patient id, loads the server's
 * add context, which sets the detected appointment, its display text and any blocking error key.
 * Submitting sends the patient id, the emergency flag and, when linking is on, the detected
 * appointment id, then may ask to open the patient file, and closes the dialog on success.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.WaitingRoom;

/// <summary>
/// Fenêtre d'ajout d'un patient à la file.
///
/// Implémente UC-M03-03 : sélection du patient, détection du RDV du jour, urgence et
/// confirmation. Le rendez-vous du jour est intégré à l'ajout : le client l'envoie avec
/// la demande d'ajout de l'entrée de file.
/// </summary>
public partial class WaitingRoomAddDialogViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<AppointmentChanged>,
    IRecipient<WaitingQueueChanged>
{
    /// <summary>
    /// Delay after the last edit before a search runs, since each edit restarts the timer.
    /// </summary>
    internal const int SearchDebounceMilliseconds = 300;
    /// <summary>
    /// Only the first page is requested, so at most this many suggestions are shown.
    /// </summary>
    internal const int SuggestionPageSize = 6;
    /// <summary>
    /// A trimmed query shorter than this closes the list instead of searching.
    /// </summary>
    internal const int SuggestionMinimumQueryLength = 2;

    /// <summary>
    /// The other two keys also come from the add context and make SubmitAsync stop until another
    /// patient is chosen or the context is reloaded.
    /// </summary>
    private const string PatientRequiredKey = "ERR_M03_01";
    private const string AlreadyQueuedKey = "ERR_M03_02";
    private const string DeletedPatientKey = "ERR_M03_06";

    private readonly IWaitingQueueApiClient _waitingQueue;
    private readonly IPatientsApiClient _patients;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly WorkstationContext _workstation;
    private readonly ILogger<WaitingRoomAddDialogViewModel> _logger;
    private readonly DispatcherTimer _searchDebounceTimer;

    /// <summary>
    /// Latest queue snapshot from WaitingQueueChanged; until the first message it is empty, so
    /// HasActiveEntry returns false for every patient.
    /// </summary>
    private IReadOnlyList<WaitingQueueSnapshotItem> _lastSnapshot = [];
    /// <summary>
    /// Appointment id from the last add context; it is sent only while LinkAppointment is true and
    /// is cleared with the rest of the context.
    /// </summary>
    private int? _detectedAppointmentId;
    /// <summary>
    /// True while SelectPatient writes PatientSearchText, so OnPatientSearchTextChanged neither
    /// drops the selection nor restarts the search.
    /// </summary>
    private bool _isApplyingSelection;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string patientSearchText = string.Empty;
    /// <summary>
    /// The close-suggestions command is enabled only while the list is open.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(CloseSuggestionsCommand))]
    [ObservableProperty] private bool isSuggestionsOpen;
    [ObservableProperty] private WaitingRoomPatientSuggestion? highlightedSuggestion;
    [ObservableProperty] private bool hasNoSuggestion;
    /// <summary>
    /// A selected patient enables both confirm commands.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasSelectedPatient))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndOpenCommand))]
    [ObservableProperty] private WaitingRoomPatientSuggestion? selectedPatient;
    /// <summary>
    /// HasAppointment is derived from this text, so an empty text means no appointment.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasAppointment))]
    [ObservableProperty] private string appointmentText = string.Empty;
    [ObservableProperty] private bool isEmergency;
    /// <summary>
    /// Defaults to true; ApplyAddContext sets it to whether an appointment text was built.
    /// </summary>
    [ObservableProperty] private bool linkAppointment = true;
    [ObservableProperty] private bool isFromAppointment;
    [ObservableProperty] private string? errorText;

    /// <summary>Propositions de patients retournées par la recherche groupée.</summary>
    public ObservableCollection<WaitingRoomPatientSuggestion> PatientSuggestions { get; } = [];

    public WaitingRoomAddDialogViewModel(
        IWaitingQueueApiClient waitingQueue,
        IPatientsApiClient patients,
        IPatientNavigationService navigation,
        LocalizationService localization,
        WorkstationContext workstation,
        IMessenger messenger,
        ILogger<WaitingRoomAddDialogViewModel> logger)
    {
        // Only the messenger is checked here; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(messenger);

        _waitingQueue = waitingQueue;
        _patients = patients;
        _navigation = navigation;
        _localization = localization;
        _workstation = workstation;
        _logger = logger;
        // The timer ticks on the dispatcher of the thread that built this object, so the search
        // command runs there.
        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds) };
        _searchDebounceTimer.Tick += OnSearchDebounceTick;

        // Registration in the constructor means messages arrive from construction on, even while
        // the dialog is closed.
        messenger.Register<WaitingRoomAddDialogViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<WaitingRoomAddDialogViewModel, AppointmentChanged>(this, static (r, m) => r.Receive(m));
        messenger.Register<WaitingRoomAddDialogViewModel, WaitingQueueChanged>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Patient validé par la recherche guidée.</summary>
    public bool HasSelectedPatient => SelectedPatient is not null;

    public bool HasAppointment => AppointmentText.Length > 0;

    /// <inheritdoc />
    protected override void OnErrorKeyUpdated() =>
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>Reformate immédiatement les messages locaux lors du changement de langue.</summary>
    public void Receive(LanguageChangedMessage message)
    {
        // The suggestion list is closed rather than refreshed, and the error text is resolved
        // again in the new language.
        CloseSuggestions();
        OnErrorKeyUpdated();
    }

    /// <summary>
    /// Gardien de la proposition automatique (RG-M03-006) : propose l'ajout à l'arrivée
    /// du patient (RDV démarré, poste local) — sauf si une entrée active existe déjà pour
    /// lui ou si le dialogue est déjà ouvert.
    /// </summary>
    public void Receive(AppointmentChanged message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Only an Arrived status whose source workstation matches this workstation leads to a
        // proposal.
        if (message.NewStatus != AppointmentStatus.Arrived ||
            _workstation.Id == Guid.Empty ||
            message.SourceWorkstationId != _workstation.Id)
        {
            return;
        }

        // The duplicate check uses only the cached snapshot; the server's add context still flags
        // an active entry once loaded.
        if (IsOpen || HasActiveEntry(message.PatientId))
        {
            LogAutomaticProposalSkipped(message.PatientId);
            return;
        }

        // Not awaited, so the handler returns while the add context loads.
        _ = OpenAsync(message.PatientId, fromAppointment: true);
    }

    /// <summary>Met en cache le dernier état de file pour inhiber les doublons.</summary>
    public void Receive(WaitingQueueChanged message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _lastSnapshot = message.Entries;
    }

    /// <summary>
    /// Ouvre le dialogue — ouverture affichant directement un patient pré-identifié.
    /// </summary>
    public async Task OpenAsync(int? patientId = null, bool fromAppointment = false)
    {
        // Reset runs before IsOpen so the previous session's patient, flags, suggestions and error
        // never show.
        Reset();
        IsFromAppointment = fromAppointment;
        IsOpen = true;

        // Without an id the dialog opens empty, ready for a search.
        if (patientId.HasValue)
        {
            await SelectPatientByIdAsync(patientId.Value);
        }
    }

    // ------------------------------------------------------------------
    // Commandes
    // ------------------------------------------------------------------
    [RelayCommand]
    private void Cancel() => Close();

    /// <summary>
    /// With the list open, the first call only closes it; a call with the list closed closes the
    /// dialog.
    /// </summary>
    [RelayCommand]
    private void DismissSearch()
    {
        if (IsSuggestionsOpen)
        {
            CloseSuggestions();
            return;
        }

        Close();
    }

    [RelayCommand(CanExecute = nameof(IsSuggestionsOpen))]
    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        PatientSuggestions.Clear();
    }

    /// <summary>
    /// With an open list and a highlighted row, passing null makes ChoosePatientAsync take that
    /// row; otherwise this submits like ConfirmAsync.
    /// </summary>
    [RelayCommand]
    private Task AcceptSearchAsync() => IsSuggestionsOpen && HighlightedSuggestion is not null
        ? ChoosePatientAsync(null)
        : SubmitAsync(openPatientFile: false);

    [RelayCommand]
    private void SelectNextSuggestion() => MoveSuggestion(1);

    [RelayCommand]
    private void SelectPreviousSuggestion() => MoveSuggestion(-1);

    [RelayCommand]
    private async Task ChoosePatientAsync(WaitingRoomPatientSuggestion? suggestion)
    {
        // An explicit suggestion takes precedence over the keyboard highlight.
        var patient = suggestion ?? HighlightedSuggestion;
        if (patient is null)
        {
            return;
        }

        SelectPatient(patient);
        CloseSuggestions();
        // The old error is cleared before loading so only the new context's rule error, if any,
        // remains.
        ErrorKey = null;
        await LoadAddContextAsync(patient.Id);
    }

    [RelayCommand]
    private void CreatePatient()
    {
        // The dialog closes before the patient list is shown.
        Close();
        _navigation.ShowList();
    }

    /// <summary>Confirme l'ajout ; ferme le dialogue en cas de succès.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedPatient))]
    private Task ConfirmAsync() => SubmitAsync(openPatientFile: false);

    /// <summary>Confirme l'ajout puis demande l'ouverture de la fiche sur les postes médecin.</summary>
    [RelayCommand(CanExecute = nameof(HasSelectedPatient))]
    private Task ConfirmAndOpenAsync() => SubmitAsync(openPatientFile: true);

    [RelayCommand]
    private async Task RefreshSuggestionsAsync()
    {
        var query = PatientSearchText.Trim();
        if (query.Length < SuggestionMinimumQueryLength)
        {
            CloseSuggestions();
            return;
        }

        try
        {
            // After the await the text is compared again: if a search for "du" returns once the
            // text is "dup", its results are dropped and the later search for "dup" fills the
            // list.
            var page = await _patients.SearchAsync(query, 1, SuggestionPageSize);
            if (!string.Equals(query, PatientSearchText.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            PatientSuggestions.Clear();
            foreach (var patient in page.Items)
            {
                PatientSuggestions.Add(ToSuggestion(patient));
            }

            // The list opens even with zero results so the empty state can be shown.
            HasNoSuggestion = PatientSuggestions.Count == 0;
            IsSuggestionsOpen = true;
        }
        catch (ApiException ex)
        {
            // A failed search only closes the list; the dialog's error field is left untouched.
            LogSuggestionsFailed(ex.StatusCode, ex.ErrorCode);
            CloseSuggestions();
        }
    }

    partial void OnPatientSearchTextChanged(string value)
    {
        if (_isApplyingSelection)
        {
            return;
        }

        var selected = SelectedPatient;
        // A manual edit that no longer matches the selected name drops the selection and its
        // appointment context.
        if (selected is not null && !string.Equals(value, selected.FullName, StringComparison.Ordinal))
        {
            SelectedPatient = null;
            ClearAddContext();
        }

        // Short text closes the list at once, yet the timer still restarts; the later refresh
        // closes it again.
        if (value.Trim().Length < SuggestionMinimumQueryLength)
        {
            CloseSuggestions();
        }

        // Stop then Start restarts the interval: edits at 0, 100 and 200 ms give one tick at 500
        // ms.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    partial void OnIsSuggestionsOpenChanged(bool value)
    {
        // Every path that closes the list also clears the highlight and the empty-result flag.
        if (!value)
        {
            HighlightedSuggestion = null;
            HasNoSuggestion = false;
        }
    }

    private void SelectPatient(WaitingRoomPatientSuggestion? patient)
    {
        // Stopping the timer keeps a pending tick from searching for the name about to be written.
        _searchDebounceTimer.Stop();
        _isApplyingSelection = true;
        try
        {
            SelectedPatient = patient;
            PatientSearchText = patient?.FullName ?? string.Empty;
        }
        finally
        {
            _isApplyingSelection = false;
        }
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so the tick fires once per pause in typing.
        _searchDebounceTimer.Stop();
        RefreshSuggestionsCommand.Execute(null);
    }

    private async Task SubmitAsync(bool openPatientFile)
    {
        var patient = SelectedPatient;
        if (patient is null)
        {
            ErrorKey = PatientRequiredKey;
            return;
        }

        // Blocking errors from the add context stop the submit silently, leaving the error
        // visible.
        if (ErrorKey is DeletedPatientKey or AlreadyQueuedKey)
        {
            return;
        }

        try
        {
            // The dialog closes only when the whole try block succeeds; on an API error it stays
            // open with the server's error code.
            IsBusy = true;
            ErrorKey = null;
            await _waitingQueue.AddAsync(new AddWaitingQueueEntryRequest(
                patient.Id,
                IsEmergency,
                LinkAppointment ? _detectedAppointmentId : null));
            LogEntryAdded(patient.Id, IsEmergency);

            // If opening the file fails, the entry is already added but the dialog stays open
            // showing that error.
            if (openPatientFile)
            {
                await _patients.OpenOnDoctorAsync(patient.Id);
                LogPatientFileOpenRequested(patient.Id);
            }
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        Close();
    }

    private async Task SelectPatientByIdAsync(int patientId)
    {
        // The displayed name, phone and barcode come from the add context, not from a search
        // result; on failure nothing is selected and the error stays shown.
        var context = await LoadAddContextAsync(patientId);
        if (context is null)
        {
            return;
        }

        SelectPatient(new WaitingRoomPatientSuggestion(
            context.PatientId,
            context.PatientFullName,
            context.PatientPhone,
            context.PatientBarcode));
        CloseSuggestions();
    }

    /// <summary>
    /// Interroge le contexte canonique d'ajout : statut patient, entrée active et RDV probable.
    /// Les différentes erreurs de règle se traduisent sur le même champ que les validations
    /// locales.
    /// </summary>
    private async Task<WaitingQueueAddContext?> LoadAddContextAsync(int patientId)
    {
        try
        {
            IsBusy = true;
            var context = await _waitingQueue.GetAddContextAsync(patientId);
            ApplyAddContext(context);
            return context;
        }
        catch (ApiException ex)
        {
            // The server's error code becomes the error key, localized through OnErrorKeyUpdated.
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyAddContext(WaitingQueueAddContext context)
    {
        _detectedAppointmentId = context.AppointmentId;
        // Text is built only when a start time exists; an appointment id without a start time
        // gives empty text, so linking turns off and the id is not sent.
        AppointmentText = context switch
        {
            { AppointmentStartAt: { } startAt } =>
                _localization.GetFormattedString("WaitingRoom_Add_AppointmentDetected",
                    WaitingRoomTextFormatter.FormatTime(startAt), context.AppointmentPractitionerName ?? string.Empty),
            _ => string.Empty
        };
        LinkAppointment = HasAppointment;
        // A deleted patient wins over an active entry; with neither, the error is cleared.
        ErrorKey = context.IsPatientDeleted ? DeletedPatientKey :
            context.HasActiveEntry ? AlreadyQueuedKey : null;
    }

    private void ClearAddContext()
    {
        _detectedAppointmentId = null;
        AppointmentText = string.Empty;
        // Restores the default so the next patient starts with linking on.
        LinkAppointment = true;
    }

    private void MoveSuggestion(int offset)
    {
        if (!IsSuggestionsOpen || PatientSuggestions.Count == 0)
        {
            return;
        }

        // A highlight no longer in the list gives -1 from IndexOf and is treated like no
        // highlight.
        var currentIndex = HighlightedSuggestion is null
            ? -1
            : PatientSuggestions.IndexOf(HighlightedSuggestion);
        var nextIndex = currentIndex + offset;
        // Movement wraps: with six rows and no highlight, -1 gives index 5 and +1 gives 0; from
        // index 5, +1 gives 0.
        if (nextIndex < 0)
        {
            nextIndex = PatientSuggestions.Count - 1;
        }
        else if (nextIndex >= PatientSuggestions.Count)
        {
            nextIndex = 0;
        }

        HighlightedSuggestion = PatientSuggestions[nextIndex];
    }

    /// <summary>True si le patient figure déjà dans la file (entrée active).</summary>
    private bool HasActiveEntry(int patientId) => _lastSnapshot.Any(entry =>
        entry.PatientId == patientId &&
        entry.WaitingStatus is WaitingStatus.Waiting or WaitingStatus.Called or WaitingStatus.InConsultation);

    private static WaitingRoomPatientSuggestion ToSuggestion(PatientListItemDto patient)
    {
        // Last name first; Trim removes the separator when one part is empty, so "Martin" with no
        // first name stays "Martin".
        var fullName = string.Join(' ', new[] { patient.LastName, patient.FirstName })
            .Trim();
        return new WaitingRoomPatientSuggestion(patient.Id, fullName, patient.Phone, patient.Barcode);
    }

    private void Close()
    {
        // Closing keeps the selection and flags; they are cleared by Reset at the next OpenAsync.
        _searchDebounceTimer.Stop();
        IsOpen = false;
    }

    private void Reset()
    {
        // Selecting null also empties the search text without triggering a search.
        SelectPatient(null);
        IsEmergency = false;
        IsFromAppointment = false;
        ClearAddContext();
        CloseSuggestions();
        ErrorKey = null;
    }

    /// <summary>Ajout réussi d'un patient à la file (Information).</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Patient {PatientId} ajoute a la file (urgence : {IsEmergency})")]
    private partial void LogEntryAdded(int patientId, bool isEmergency);

    /// <summary>Ouverture du dossier demandée après ajout confirmé (Information).</summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Ouverture du dossier {PatientId} demandee aux postes medecin (RG-M03-018)")]
    private partial void LogPatientFileOpenRequested(int patientId);

    /// <summary>Appel API en erreur gérée (Warning) — statut + code seuls.</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API salle d'attente en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    /// <summary>Recherche guidée en erreur gérée (Warning).</summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Recherche de patient en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogSuggestionsFailed(int statusCode, string? errorCode);

    /// <summary>Proposition automatique ignorée (dialogue déjà ouvert ou entrée active) — Debug.</summary>
    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Proposition d'ajout du patient {PatientId} inhibee : dialogue ouvert ou entree active (RG-M03-006)")]
    private partial void LogAutomaticProposalSkipped(int patientId);
}
