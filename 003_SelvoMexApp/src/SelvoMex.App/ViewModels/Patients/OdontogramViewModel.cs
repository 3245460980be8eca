/*
 * Drives a dental chart for one patient. It builds one tooth view model per FDI number and marks
 * which teeth belong to the current dentition mode. It also fills each tooth's state, label and
 * last-care text from the patients API. Attach sets the patient and resets the chart, but loading
 * waits until ActivateAsync has run. Selecting a tooth refreshes the selection texts, sends
 * ToothSelectedMessage and loads that tooth's history. Picking a state option posts an update and
 * then reloads the history. Responses that arrive after the patient or selected tooth has changed
 * are discarded. Language and consultation-saved messages relabel or reload the chart.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Controls.Odontogram;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Patients;

public partial class OdontogramViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>, IRecipient<ConsultationSavedMessage>
{
    /// <summary>
    /// Set as ErrorKey when the user picks a tooth that is hidden in the current mode;
    /// OnErrorKeyUpdated turns it into ErrorText.
    /// </summary>
    private const string ToothOutOfModeKey = "ERR_M01_08";
    private const string ToothTitleKey = "Patients_Odontogram_ToothTitle";
    private const string LastCareKey = "Patients_Odontogram_LastCare";
    private const string HistoryTransitionKey = "Patients_Odontogram_HistoryTransition";
    private const string HistoryMetaKey = "Patients_Odontogram_HistoryMeta";
    private const string NoValueKey = "Common_NoValue";
    /// <summary>
    /// Bounds used by GetInitialMode. Ages below 6 give Child, 6 through 12 inclusive give Mixed,
    /// and anything above 12 gives Adult.
    /// </summary>
    private const int MixedDentitionFromAge = 6;
    private const int MixedDentitionToAge = 12;

    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly IMessenger _messenger;
    private readonly ILogger<OdontogramViewModel> _logger;
    /// <summary>
    /// Filled once in the constructor and never changed afterwards; navigation, state application
    /// and IsNavigable resolve FDI numbers through it.
    /// </summary>
    private readonly Dictionary<int, ToothViewModel> _teethByNumber = new();
    private IReadOnlyList<ToothStateDto> _toothStates = Array.Empty<ToothStateDto>();
    /// <summary>
    /// ApplyHistory reads element i+1 as the state that preceded element i, so the order of this
    /// list decides every transition text.
    /// </summary>
    private IReadOnlyList<ToothRecordDto> _toothHistory = Array.Empty<ToothRecordDto>();
    /// <summary>
    /// Set by ActivateAsync; until then Attach only resets the chart and defers loading.
    /// </summary>
    private bool _isActivated;
    /// <summary>
    /// True after a successful load for the current patient. Attach clears it on a patient change,
    /// and the consultation-saved handler reloads only while it is true.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Raised while ApplySelectionTexts writes SelectedStateOption, so OnSelectedStateOptionChanged
    /// does not mistake that sync for a user choice and send an update.
    /// </summary>
    private bool _isSyncingStateOption;

    public OdontogramViewModel(
        IPatientsApiClient patients,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<OdontogramViewModel> logger)
    {
        _patients = patients;
        _localization = localization;
        _messenger = messenger;
        _logger = logger;

        // StateOptions must be filled before the teeth are built, because each tooth receives this
        // same collection together with the select and change commands.
        BuildStateOptions();
        Teeth = new ObservableCollection<ToothViewModel>(FdiToothNumber.All.Select(fdiNumber =>
            new ToothViewModel(fdiNumber, StateOptions, SelectToothCommand, ChangeStateCommand)));
        foreach (ToothViewModel tooth in Teeth)
        {
            _teethByNumber[tooth.FdiNumber] = tooth;
        }

        // Mode and labels are applied at once, so the chart is consistent before any patient is
        // attached.
        ApplyMode();
        ApplyToothLabels();

        messenger.Register<OdontogramViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<OdontogramViewModel, ConsultationSavedMessage>(this, static (r, m) => r.Receive(m));
    }

    public ObservableCollection<ToothViewModel> Teeth { get; }

    public ObservableCollection<ToothStateOption> StateOptions { get; } = new();

    public ObservableCollection<ToothHistoryItem> History { get; } = new();

    public bool IsAdultMode => Mode == DentitionMode.Adult;

    public bool IsChildMode => Mode == DentitionMode.Child;

    public bool IsMixedMode => Mode == DentitionMode.Mixed;

    [ObservableProperty]
    private int patientId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdultMode), nameof(IsChildMode), nameof(IsMixedMode))]
    private DentitionMode mode;

    [ObservableProperty]
    private ToothViewModel? selectedTooth;

    [ObservableProperty]
    private string selectedToothTitle = string.Empty;

    [ObservableProperty]
    private string selectedStateLabel = string.Empty;

    [ObservableProperty]
    private ToothStateOption? selectedStateOption;

    [ObservableProperty]
    private bool hasSelection;

    [ObservableProperty]
    private bool hasHistory;

    [ObservableProperty]
    private string? errorText;

    public void Attach(int patientId, int? ageYears)
    {
        // Only a different patient id resets the mode, selection and states. With the same id,
        // ageYears is ignored and loaded data is kept.
        if (PatientId != patientId)
        {
            PatientId = patientId;
            Mode = GetInitialMode(ageYears);
            _isLoaded = false;
            ClearSelection();
            ResetToothStates();
        }

        // Covers an Attach that comes after activation; before activation, ActivateAsync performs
        // the first load instead.
        if (_isActivated && !_isLoaded)
        {
            LoadCommand.Execute(null);
        }
    }

    protected override void OnErrorKeyUpdated()
    {
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    /// <summary>
    /// Options are rebuilt first, because ApplySelectionTexts looks up SelectedStateOption in the
    /// freshly rebuilt StateOptions.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        BuildStateOptions();
        ApplyToothLabels();
        ApplySelectionTexts();
        ApplyHistory();
        OnErrorKeyUpdated();
    }

    public void Receive(ConsultationSavedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A chart that has not loaded yet is left alone, since it will fetch current data on its
        // first load.
        if (_isLoaded && message.PatientId == PatientId)
        {
            LoadCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        _isActivated = true;
        if (!_isLoaded)
        {
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A PatientId of zero or less means no patient is attached yet, so nothing is requested.
        if (PatientId <= 0)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            // The id is captured before awaiting. If Attach switches patients mid-request, the old
            // response is dropped rather than painted onto the new patient.
            int requestedPatientId = PatientId;
            OdontogramDto odontogram = await _patients
                .GetOdontogramAsync(requestedPatientId)
                .ConfigureAwait(true);
            if (requestedPatientId != PatientId)
            {
                return;
            }

            _toothStates = odontogram.Teeth;
            _isLoaded = true;
            // ApplyToothStates first resets every tooth to Healthy, so teeth absent from the
            // response show as Healthy.
            ApplyToothStates();
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        // Reached after success or an API failure, but not after the stale-patient return inside
        // try. It refreshes the history of the tooth still selected.
        if (SelectedTooth is not null)
        {
            await LoadHistoryAsync(SelectedTooth.FdiNumber).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private void SetMode(DentitionMode dentitionMode)
    {
        if (Mode == dentitionMode)
        {
            return;
        }

        Mode = dentitionMode;
        // For example, switching to Adult while a temporary tooth is selected hides that tooth, so
        // the selection and its history are cleared.
        if (SelectedTooth is not null && !SelectedTooth.IsInCurrentMode)
        {
            ClearSelection();
        }
    }

    [RelayCommand]
    private async Task SelectToothAsync(ToothViewModel? tooth)
    {
        if (tooth is null)
        {
            return;
        }

        if (!tooth.IsInCurrentMode)
        {
            ErrorKey = ToothOutOfModeKey;
            return;
        }

        ErrorKey = null;
        if (SelectedTooth is not null && !ReferenceEquals(SelectedTooth, tooth))
        {
            SelectedTooth.IsSelected = false;
        }

        tooth.IsSelected = true;
        SelectedTooth = tooth;
        ApplySelectionTexts();
        _messenger.Send(new ToothSelectedMessage(tooth.FdiNumber));
        await LoadHistoryAsync(tooth.FdiNumber).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NavigateAsync(ToothNavigationDirection direction)
    {
        // IsNavigable limits movement to teeth shown in the current mode. A returned number is
        // used only if a tooth exists for it.
        int? nextFdiNumber = OdontogramLayout.GetNeighbour(
            SelectedTooth?.FdiNumber ?? 0,
            direction,
            IsNavigable);
        if (nextFdiNumber is int target && _teethByNumber.TryGetValue(target, out ToothViewModel? tooth))
        {
            await SelectToothAsync(tooth).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task ChangeStateAsync(ToothStateOption? option)
    {
        // When the option matches the tooth's current state, no request is made. This also absorbs
        // option writes that come back from the picker.
        if (option is null || SelectedTooth is null || option.Value == SelectedTooth.State)
        {
            return;
        }

        // Captured so that the update and the later history reload target this tooth even if the
        // selection changes during the await.
        ToothViewModel tooth = SelectedTooth;
        try
        {
            IsBusy = true;
            ErrorKey = null;

            ToothStateDto updated = await _patients
                .UpdateToothStateAsync(
                    PatientId,
                    tooth.FdiNumber,
                    new UpdateToothStateRequest(option.Value))
                .ConfigureAwait(true);
            LogToothStateChanged(PatientId, tooth.FdiNumber);
            // The state returned by the server is applied, not the requested option, so the
            // displayed value follows the server's answer.
            ApplyToothState(tooth, updated);
            ApplySelectionTexts();
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // After a failure, re-syncing resets the picker to the tooth's unchanged state.
            ApplySelectionTexts();
        }
        finally
        {
            IsBusy = false;
        }

        // History is reloaded whether the update succeeded or failed; LoadHistoryAsync drops the
        // result if the selection moved meanwhile.
        await LoadHistoryAsync(tooth.FdiNumber).ConfigureAwait(true);
    }

    private async Task LoadHistoryAsync(int fdiNumber)
    {
        try
        {
            int requestedPatientId = PatientId;
            IReadOnlyList<ToothRecordDto> history = await _patients
                .GetToothHistoryAsync(requestedPatientId, fdiNumber)
                .ConfigureAwait(true);
            // The result is kept only if both the patient and the selected tooth still match the
            // request; otherwise the displayed history stays as it is.
            if (requestedPatientId != PatientId || SelectedTooth?.FdiNumber != fdiNumber)
            {
                return;
            }

            _toothHistory = history;
            ApplyHistory();
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    private static DentitionMode GetInitialMode(int? ageYears)
    {
        if (ageYears is null)
        {
            return DentitionMode.Adult;
        }

        // Worked cases: null gives Adult, 5 gives Child, 6 and 12 give Mixed, and 13 gives Adult.
        return ageYears.Value switch
        {
            < MixedDentitionFromAge => DentitionMode.Child,
            <= MixedDentitionToAge => DentitionMode.Mixed,
            _ => DentitionMode.Adult
        };
    }

    private bool IsNavigable(int fdiNumber)
    {
        return _teethByNumber.TryGetValue(fdiNumber, out ToothViewModel? tooth) && tooth.IsInCurrentMode;
    }

    private void ApplyMode()
    {
        foreach (ToothViewModel tooth in Teeth)
        {
            // Adult shows only permanent teeth and Child only temporary ones. Any other mode, such
            // as Mixed, shows all teeth.
            tooth.IsInCurrentMode = Mode switch
            {
                DentitionMode.Adult => !tooth.IsTemporary,
                DentitionMode.Child => tooth.IsTemporary,
                _ => true
            };
        }
    }

    private void ApplyToothStates()
    {
        ResetToothStates();
        foreach (ToothStateDto state in _toothStates)
        {
            if (_teethByNumber.TryGetValue(state.FdiNumber, out ToothViewModel? tooth))
            {
                ApplyToothState(tooth, state);
            }
        }

        ApplySelectionTexts();
    }

    private void ApplyToothState(ToothViewModel tooth, ToothStateDto state)
    {
        tooth.State = state.State;
        tooth.LastActLabel = state.LastActLabel;
        ApplyToothLabels(tooth);
    }

    private void ResetToothStates()
    {
        foreach (ToothViewModel tooth in Teeth)
        {
            // Healthy is the baseline both for an unloaded chart and for teeth that the server
            // does not list.
            tooth.State = ToothState.Healthy;
            tooth.LastActLabel = null;
            ApplyToothLabels(tooth);
        }
    }

    private void ApplyToothLabels()
    {
        foreach (ToothViewModel tooth in Teeth)
        {
            ApplyToothLabels(tooth);
        }
    }

    private void ApplyToothLabels(ToothViewModel tooth)
    {
        tooth.FdiLabel = _localization.GetFormattedString(ToothTitleKey, tooth.FdiNumber);
        tooth.StateLabel = GetStateLabel(tooth.State);
        // An empty or whitespace last-act label shows the localized no-value text instead.
        tooth.LastCareText = _localization.GetFormattedString(
            LastCareKey,
            string.IsNullOrWhiteSpace(tooth.LastActLabel) ? _localization.GetString(NoValueKey) : tooth.LastActLabel);
    }

    private void ApplySelectionTexts()
    {
        _isSyncingStateOption = true;
        if (SelectedTooth is not null)
        {
            SelectedToothTitle = SelectedTooth.FdiLabel;
            SelectedStateLabel = SelectedTooth.StateLabel;
            SelectedStateOption = StateOptions.FirstOrDefault(option => option.Value == SelectedTooth.State);
        }
        else
        {
            SelectedToothTitle = string.Empty;
            SelectedStateLabel = string.Empty;
            SelectedStateOption = null;
        }

        _isSyncingStateOption = false;
        // HasSelection is set after the guard is released; it does not touch SelectedStateOption.
        HasSelection = SelectedTooth is not null;
    }

    private void ApplyHistory()
    {
        History.Clear();
        string noValue = _localization.GetString(NoValueKey);
        for (int i = 0; i < _toothHistory.Count; i++)
        {
            ToothRecordDto record = _toothHistory[i];
            // The last element has no predecessor and is treated as coming from Healthy. For
            // example, history [Filled, Decayed] yields "Decayed to Filled" and then "Healthy to
            // Decayed".
            ToothState fromState = i + 1 < _toothHistory.Count
                ? _toothHistory[i + 1].State
                : ToothState.Healthy;
            History.Add(new ToothHistoryItem(
                _localization.GetFormattedString(HistoryTransitionKey, GetStateLabel(fromState), GetStateLabel(record.State)),
                _localization.GetFormattedString(
                    HistoryMetaKey,
                    PatientTextFormatter.FormatDate(DateOnly.FromDateTime(record.RecordedAt)),
                    string.IsNullOrWhiteSpace(record.PractitionerName) ? noValue : record.PractitionerName)));
        }

        HasHistory = History.Count > 0;
    }

    private void ClearSelection()
    {
        if (SelectedTooth is not null)
        {
            SelectedTooth.IsSelected = false;
        }

        SelectedTooth = null;
        // Emptying the cached history and reapplying it leaves the list empty and sets HasHistory
        // to false.
        _toothHistory = Array.Empty<ToothRecordDto>();
        ApplyHistory();
        ApplySelectionTexts();
    }

    private void BuildStateOptions()
    {
        StateOptions.Clear();
        // One option per ToothState value, in the order Enum.GetValues returns them; the existing
        // options are replaced on each call.
        foreach (ToothState state in Enum.GetValues<ToothState>())
        {
            StateOptions.Add(new ToothStateOption(state, GetStateLabel(state)));
        }
    }

    private string GetStateLabel(ToothState state)
    {
        // The resource key is built from the enum member name, so renaming a ToothState member
        // changes which key is looked up.
        return _localization.GetEnumLabel($"ToothState_{state}");
    }

    partial void OnModeChanged(DentitionMode value)
    {
        ApplyMode();
    }

    partial void OnSelectedStateOptionChanged(ToothStateOption? value)
    {
        // Only a user's pick triggers an update; a null value, such as when the selection is
        // cleared, is ignored.
        if (!_isSyncingStateOption && value is not null)
        {
            ChangeStateCommand.Execute(value);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier {PatientId} : etat de la dent {FdiNumber} modifie")]
    private partial void LogToothStateChanged(int patientId, int fdiNumber);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API odontogramme en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
