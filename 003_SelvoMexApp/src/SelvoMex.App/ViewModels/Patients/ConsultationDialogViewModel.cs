/*
 * Drives a dialog that records a new dental consultation for a patient or adds acts to an existing
 * one. It covers date, practitioner, reason, observation and rows of performed acts with fee,
 * discount and tooth number, and shows an odontogram for picking teeth. OpenAsync or
 * OpenForEditAsync resets all state, calls BeginEdit on navigation, then loads practitioners, the
 * act catalog and the patient's odontogram. Changes to rows flow through collection and
 * property-change handlers that recompute the total and the causal tooth text. SaveAsync
 * validates, sends a create or update request, then may open a prompt proposing new tooth states;
 * confirming, skipping or cancelling it ends in CompleteSave, which announces the saved
 * consultation and closes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Patients;

public partial class ConsultationDialogViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<ToothSelectedMessage>
{
    /// <summary>
    /// Localization keys for local validation errors; ValidateLocally returns one, it is stored in
    /// ErrorKey, and OnErrorKeyUpdated turns it into ErrorText.
    /// </summary>
    private const string PractitionerRequiredKey = "ERR_M01_09";
    private const string DateInFutureKey = "ERR_M01_10";
    private const string ToothNumberInvalidKey = "ERR_M01_05";
    private const string FeeOrDiscountNegativeKey = "ERR_M01_11";
    private const string ToothTitleKey = "Patients_Odontogram_ToothTitle";
    private const string LastCareKey = "Patients_Odontogram_LastCare";
    private const string NoValueKey = "Common_NoValue";
    private const string StateUnchangedKey = "Patients_Consultation_ToothStateUnchanged";

    /// <summary>1 DZD = 100 centimes (INV-15).</summary>
    private static readonly decimal CentimesPerDinar = 100m;

    private readonly IPatientsApiClient _patients;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly IMessenger _messenger;
    private readonly ILogger<ConsultationDialogViewModel> _logger;

    /// <summary>
    /// Act catalog from the API, used for row options, suggested tooth states and act labels in the
    /// prompt; stays empty if loading fails.
    /// </summary>
    private IReadOnlyList<DentalActDto> _catalog = Array.Empty<DentalActDto>();
    /// <summary>
    /// Copied into each row by CreateRow, so rebuilding it on a language change only affects rows
    /// created afterwards.
    /// </summary>
    private IReadOnlyList<DentalActOption> _actOptions = Array.Empty<DentalActOption>();
    private IReadOnlyList<PendingToothState> _pendingToothStates = Array.Empty<PendingToothState>();
    /// <summary>
    /// Set only after a successful save; CompleteSave sends ConsultationSavedMessage only when it
    /// holds a value, so closing before saving announces nothing.
    /// </summary>
    private int? _savedConsultationId;
    /// <summary>
    /// Non-null while correcting an existing consultation: SaveAsync then updates instead of
    /// creating, and RefreshCausalTeeth keeps the stored causal tooth.
    /// </summary>
    private int? _editedConsultationId;
    /// <summary>
    /// Causal tooth sent in the request; for a new consultation it is recomputed as the first valid
    /// tooth found in the rows.
    /// </summary>
    private int? _causalToothNumber;
    private int? _waitingQueueEntryId;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private int patientId;
    [ObservableProperty] private DateTime date;
    [ObservableProperty] private PractitionerDto? selectedPractitioner;
    [ObservableProperty] private string reason = string.Empty;
    [ObservableProperty] private string causalToothText = string.Empty;
    [ObservableProperty] private string observation = string.Empty;
    [ObservableProperty] private string totalText = string.Empty;
    [ObservableProperty] private bool isZeroTotalWarningVisible;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private bool isToothStatePromptOpen;
    [ObservableProperty] private ConsultationActRow? selectedActRow;

    public ConsultationDialogViewModel(
        IPatientsApiClient patients,
        IPatientNavigationService navigation,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<ConsultationDialogViewModel> logger)
    {
        _patients = patients;
        _navigation = navigation;
        _localization = localization;
        _clock = clock;
        _messenger = messenger;
        _logger = logger;

        Practitioners = new ObservableCollection<PractitionerDto>();
        Acts = new ObservableCollection<ConsultationActRow>();
        Acts.CollectionChanged += OnActsCollectionChanged;
        // One tooth per FDI number, each bound to SelectCausalToothCommand so clicking it fills
        // the current row's tooth number.
        Teeth = new ObservableCollection<ToothViewModel>(
            FdiToothNumber.All.Select(fdiNumber => new ToothViewModel(fdiNumber, SelectCausalToothCommand)));
        // Labels are applied only after Teeth exists, because ApplyToothLabels walks that
        // collection.
        ApplyToothLabels();
        ToothStateProposals = new ObservableCollection<ToothStateProposalRow>();

        Date = _clock.Today.ToDateTime(TimeOnly.MinValue);
        // Static handlers receive the recipient back, so the lambdas capture nothing; both message
        // types are delivered to the Receive overloads below.
        messenger.Register<ConsultationDialogViewModel, LanguageChangedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
        messenger.Register<ConsultationDialogViewModel, ToothSelectedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
    }

    public ObservableCollection<PractitionerDto> Practitioners { get; }

    public ObservableCollection<ConsultationActRow> Acts { get; }

    public ObservableCollection<ToothViewModel> Teeth { get; }

    public ObservableCollection<ToothStateProposalRow> ToothStateProposals { get; }

    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>
    /// Rebuilds every localized text; the proposal rows are rebuilt only while the prompt is shown,
    /// since otherwise that list is empty.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        BuildActOptions();
        UpdateTotal();
        ApplyToothLabels();
        if (IsToothStatePromptOpen)
        {
            BuildToothStateProposals();
        }

        OnErrorKeyUpdated();
    }

    public void Receive(ToothSelectedMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Tooth clicks are ignored while the dialog is closed or the state prompt is open, so rows
        // cannot change after the request was sent.
        if (!IsOpen || IsToothStatePromptOpen)
        {
            return;
        }

        ApplyToothToCurrentRow(message.FdiNumber);
    }

    /// <summary>
    /// Reset clears the queue entry id, so that id is assigned after Reset and not before.
    /// </summary>
    public async Task OpenAsync(int patientId, int? waitingQueueEntryId = null)
    {
        PatientId = patientId;
        Reset();
        _waitingQueueEntryId = waitingQueueEntryId;
        IsOpen = true;
        _navigation.BeginEdit();
        await LoadReferenceDataAsync();
    }

    /// <summary>
    /// Reset clears the edit id and causal tooth, so both are set afterwards. Acts of the existing
    /// consultation are not loaded into rows; the update request carries only rows entered here,
    /// logged as added acts.
    /// </summary>
    public async Task OpenForEditAsync(ConsultationDto consultation)
    {
        ArgumentNullException.ThrowIfNull(consultation);
        PatientId = consultation.PatientId;
        Reset();
        _editedConsultationId = consultation.Id;
        Date = consultation.Date.ToDateTime(TimeOnly.MinValue);
        Reason = consultation.Reason ?? string.Empty;
        _causalToothNumber = consultation.CausalToothNumber;
        // Runs while Acts is empty and the edit id is set, so it only displays the stored causal
        // tooth.
        RefreshCausalTeeth();
        Observation = consultation.Observation ?? string.Empty;
        IsOpen = true;
        _navigation.BeginEdit();
        await LoadReferenceDataAsync(consultation.PractitionerId);
    }

    partial void OnCausalToothTextChanged(string value)
    {
        // Non-numeric tokens are dropped and duplicates merge, e.g. "11, 21, x, 11" highlights
        // teeth 11 and 21.
        HashSet<int> selectedTeeth = value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static token => int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? number
                : (int?)null)
            .Where(static number => number is not null)
            .Select(static number => number!.Value)
            .ToHashSet();
        foreach (ToothViewModel tooth in Teeth)
        {
            tooth.IsSelected = selectedTeeth.Contains(tooth.FdiNumber);
        }
    }

    [RelayCommand]
    private void SelectCausalTooth(ToothViewModel? tooth)
    {
        if (tooth is not null)
        {
            ApplyToothToCurrentRow(tooth.FdiNumber);
        }
    }

    private void ApplyToothToCurrentRow(int fdiNumber)
    {
        // Target is the selected row, else the last row, else a new row added here; adding raises
        // CollectionChanged, which updates totals and causal teeth.
        ConsultationActRow? target = SelectedActRow ?? Acts.LastOrDefault();
        if (target is null)
        {
            target = CreateRow();
            Acts.Add(target);
        }

        target.ToothNumberText = fdiNumber.ToString(CultureInfo.InvariantCulture);
        SelectedActRow = target;
        RefreshCausalTeeth();
    }

    [RelayCommand]
    private void AddAct()
    {
        ConsultationActRow row = CreateRow();
        Acts.Add(row);
        SelectedActRow = row;
    }

    [RelayCommand]
    private void RemoveAct(ConsultationActRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Removal fires OnActsCollectionChanged, which unhooks the row and recomputes the total;
        // selection then falls back to the last remaining row or null.
        Acts.Remove(row);
        if (ReferenceEquals(SelectedActRow, row))
        {
            SelectedActRow = Acts.LastOrDefault();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // During the prompt the consultation is already saved, so cancelling behaves like
        // skipping: no tooth states are applied but the save is announced.
        if (IsToothStatePromptOpen)
        {
            CompleteSave();
            return;
        }

        Close();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Blocks a second save of the same consultation while its tooth states are being proposed.
        if (IsToothStatePromptOpen)
        {
            return;
        }

        string? localError = ValidateLocally();
        if (localError is not null)
        {
            ErrorKey = localError;
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;
            CreateConsultationRequest request = BuildRequest();
            // Counts only rows that have an act selected, since BuildRequest skips the others.
            int addedActCount = request.Acts?.Count ?? 0;
            ConsultationDto saved;
            if (_editedConsultationId is int editedId)
            {
                saved = await _patients.UpdateConsultationAsync(editedId, request);
                LogConsultationUpdated(saved.Id, PatientId, addedActCount);
            }
            else
            {
                saved = await _patients.CreateConsultationAsync(PatientId, request);
                LogConsultationSaved(saved.Id, PatientId, saved.Acts.Count);
            }
            // Stored before the prompt opens so tooth-state updates can reference it and
            // CompleteSave can announce it.
            _savedConsultationId = saved.Id;
            OpenToothStatePrompt(request);
        }
        catch (ApiException exception)
        {
            // API errors leave the dialog open with the error code shown so the user can retry;
            // other exception types are not caught here.
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed((int)exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmToothStatesAsync()
    {
        if (!IsToothStatePromptOpen)
        {
            return;
        }

        // Rows left on the "unchanged" option have a null state and are skipped.
        var toApply = ToothStateProposals
            .Where(static row => row.SelectedState is not null)
            .Select(static row => (row.ToothNumber, State: row.SelectedState!.Value))
            .ToList();

        try
        {
            IsBusy = true;
            ErrorKey = null;
            // Updates are sent one at a time; if one fails, earlier ones stay applied, the prompt
            // stays open and a later confirm sends the full list again.
            foreach (var (toothNumber, state) in toApply)
            {
                await _patients.UpdateToothStateAsync(
                    PatientId,
                    toothNumber,
                    new UpdateToothStateRequest(state, _savedConsultationId));
                LogToothStateApplied(PatientId, toothNumber);
            }
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed((int)exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only when every update succeeded, because the catch block returns.
        CompleteSave();
    }

    [RelayCommand]
    private void SkipToothStates() => CompleteSave();

    private async Task LoadReferenceDataAsync(int? practitionerId = null)
    {
        try
        {
            IsBusy = true;
            ErrorKey = null;
            IReadOnlyList<PractitionerDto> practitioners = await _patients.GetPractitionersAsync();
            var catalog = await _patients.SearchDentalActsAsync(null);
            _catalog = catalog;
            Practitioners.Clear();
            foreach (PractitionerDto practitioner in practitioners)
            {
                Practitioners.Add(practitioner);
            }

            // With an edit id the matching practitioner is chosen, or null if none matches;
            // otherwise a single practitioner is preselected.
            SelectedPractitioner = practitionerId is { } id
                ? Practitioners.FirstOrDefault(p => p.Id == id)
                : Practitioners.Count == 1 ? Practitioners[0] : null;

            BuildActOptions();
            ConsultationActRow firstRow = CreateRow();
            // Each open starts with one empty row selected; if either call fails no row is added
            // and the error is shown.
            Acts.Add(firstRow);
            SelectedActRow = firstRow;
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed((int)exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally block, so the odontogram is requested even when practitioners or
        // the catalog failed to load.
        await LoadOdontogramAsync();
    }

    private async Task LoadOdontogramAsync()
    {
        try
        {
            OdontogramDto odontogram = await _patients.GetOdontogramAsync(PatientId);
            ApplyToothStates(odontogram);
        }
        catch (ApiException exception)
        {
            // Failures are only logged; teeth keep whatever states they held before, since Reset
            // does not touch Teeth.
            LogApiCallFailed((int)exception.StatusCode, exception.ErrorCode);
        }
    }

    private CreateConsultationRequest BuildRequest()
    {
        // Rows without an act are skipped; tooth text that is not a number becomes null, and
        // amounts are converted to centimes.
        var acts = Acts
            .Where(static row => row.SelectedAct is not null)
            .Select(row => new CreatePerformedActRequest(
                row.SelectedAct!.Id,
                TryParseTooth(row.ToothNumberText, out int? tooth) ? tooth : null,
                ToCentimes(row.FeeDa),
                ToCentimes(row.DiscountDa)))
            .ToList();
        return new CreateConsultationRequest(
            DateOnly.FromDateTime(Date),
            SelectedPractitioner!.Id,
            string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
            _causalToothNumber,
            string.IsNullOrWhiteSpace(Observation) ? null : Observation.Trim(),
            acts,
            _waitingQueueEntryId);
    }

    private void RefreshCausalTeeth()
    {
        // Distinct valid FDI numbers in row order, e.g. rows "36", "", "11", "36" give [36, 11].
        List<int> validTeeth = Acts
            .Select(row => TryParseTooth(row.ToothNumberText, out int? tooth) ? tooth : null)
            .Where(tooth => tooth is int number && FdiToothNumber.IsValid(number))
            .Select(tooth => tooth!.Value)
            .Distinct()
            .ToList();
        if (_editedConsultationId is null)
        {
            // For a new consultation the first valid tooth becomes causal, 36 in the example, or
            // null when no row has one.
            _causalToothNumber = validTeeth.Count > 0 ? validTeeth[0] : null;
        }

        // A stored causal tooth missing from the rows is shown first, e.g. 48 with rows above
        // gives "48, 36, 11"; the text change then highlights those teeth.
        List<int> displayedTeeth = _causalToothNumber is int causalTooth && !validTeeth.Contains(causalTooth)
            ? validTeeth.Prepend(causalTooth).ToList()
            : validTeeth;
        CausalToothText = string.Join(", ", displayedTeeth.Select(tooth => tooth.ToString(CultureInfo.InvariantCulture)));
    }

    private void ApplyToothStates(OdontogramDto odontogram)
    {
        // ToDictionary throws if the odontogram lists the same FDI number twice.
        Dictionary<int, ToothStateDto> byNumber = odontogram.Teeth
            .ToDictionary(static tooth => tooth.FdiNumber);
        foreach (ToothViewModel tooth in Teeth)
        {
            ToothStateDto? current = byNumber.GetValueOrDefault(tooth.FdiNumber);
            // Teeth absent from the odontogram are shown as Healthy with no last act.
            tooth.State = current?.State ?? ToothState.Healthy;
            tooth.LastActLabel = current?.LastActLabel;
        }

        // Labels depend on state and last act, so they are rebuilt after states change.
        ApplyToothLabels();
    }

    private void ApplyToothLabels()
    {
        string noValue = _localization.GetString(NoValueKey);
        foreach (ToothViewModel tooth in Teeth)
        {
            tooth.FdiLabel = _localization.GetFormattedString(ToothTitleKey, tooth.FdiNumber);
            tooth.StateLabel = _localization.GetEnumLabel($"ToothState_{tooth.State}");
            tooth.LastCareText = _localization.GetFormattedString(LastCareKey,
                string.IsNullOrWhiteSpace(tooth.LastActLabel) ? noValue : tooth.LastActLabel);
        }
    }

    private void OpenToothStatePrompt(CreateConsultationRequest request)
    {
        // Acts without a tooth are ignored and only the last act per tooth is kept, e.g. two acts
        // on tooth 16 yield one proposal based on the second.
        _pendingToothStates = (request.Acts ?? Array.Empty<CreatePerformedActRequest>())
            .Where(static act => act.ToothNumber is not null)
            .GroupBy(static act => act.ToothNumber!.Value)
            .Select(static group => group.Last())
            .Select(act => new PendingToothState(act.ToothNumber!.Value, act.DentalActId, GetSuggestedState(act.DentalActId)))
            .ToList();
        if (_pendingToothStates.Count == 0)
        {
            // No tooth was treated, so there is nothing to propose and the save finishes at once.
            CompleteSave();
            return;
        }

        BuildToothStateProposals();
        IsToothStatePromptOpen = true;
        LogToothStateProposed(PatientId, _pendingToothStates.Count);
    }

    private ToothState? GetSuggestedState(int dentalActId)
    {
        DentalActDto? act = _catalog.FirstOrDefault(a => a.Id == dentalActId);
        // Returns null when the act is not in the catalog, which preselects the "unchanged"
        // option.
        return act is null ? null : ToothStateSuggestion.ForCategory(act.Category);
    }

    private void BuildToothStateProposals()
    {
        List<ToothStateProposalOption> options = BuildToothStateOptions();
        // Keeps the user's current choice per tooth across rebuilds, such as on a language change,
        // instead of resetting to the suggestion.
        Dictionary<int, ToothState?> selectedByTooth = ToothStateProposals
            .ToDictionary(static row => row.ToothNumber, static row => row.SelectedState);
        ToothStateProposals.Clear();
        foreach (PendingToothState proposal in _pendingToothStates)
        {
            ToothState? state = selectedByTooth.TryGetValue(proposal.ToothNumber, out ToothState? selected)
                ? selected
                : proposal.SuggestedState;
            ToothStateProposals.Add(new ToothStateProposalRow(
                proposal.ToothNumber,
                _localization.GetFormattedString(ToothTitleKey, proposal.ToothNumber),
                GetActLabel(proposal.DentalActId),
                options,
                options.First(option => option.Value == state)));
        }
    }

    private List<ToothStateProposalOption> BuildToothStateOptions()
    {
        var options = new List<ToothStateProposalOption>
        {
            new(null, _localization.GetString(StateUnchangedKey)),
        };
        options.AddRange(Enum.GetValues<ToothState>()
            .Select(state => new ToothStateProposalOption(state, _localization.GetEnumLabel($"ToothState_{state}"))));
        return options;
    }

    private string GetActLabel(int dentalActId)
    {
        DentalActDto? act = _catalog.FirstOrDefault(a => a.Id == dentalActId);
        return PatientTextFormatter.FormatOptional(
            _localization,
            act is null ? null : _localization.CurrentLanguage == Language.Ar ? act.LabelAr : act.LabelFr,
            NoValueKey);
    }

    private void CompleteSave()
    {
        // Prompt state is cleared before closing so a later open starts without leftover
        // proposals.
        IsToothStatePromptOpen = false;
        ToothStateProposals.Clear();
        _pendingToothStates = Array.Empty<PendingToothState>();
        if (_savedConsultationId is int savedConsultationId)
        {
            _messenger.Send(new ConsultationSavedMessage(PatientId, savedConsultationId));
        }

        Close();
    }

    private string? ValidateLocally()
    {
        if (SelectedPractitioner is null)
        {
            return PractitionerRequiredKey;
        }

        // Compared by date only, so any time on today's date passes.
        if (DateOnly.FromDateTime(Date) > _clock.Today)
        {
            return DateInFutureKey;
        }

        foreach (ConsultationActRow row in Acts)
        {
            // Checked for every row, including rows without an act, and the first failing rule's
            // key is returned.
            if (!IsToothInputValid(row.ToothNumberText))
            {
                return ToothNumberInvalidKey;
            }

            // Negative amounts matter only for rows with a selected act, since only those are
            // sent.
            if (row.SelectedAct is not null && (row.FeeDa < 0m || row.DiscountDa < 0m))
            {
                return FeeOrDiscountNegativeKey;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts an empty text or an integer that is a valid FDI number.
    /// </summary>
    private static bool IsToothInputValid(string toothText)
    {
        string text = toothText.Trim();
        return text.Length == 0
            || (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                && FdiToothNumber.IsValid(number));
    }

    /// <summary>
    /// Accepts any integer, in range or not, so BuildRequest depends on ValidateLocally to reject
    /// invalid teeth first.
    /// </summary>
    private static bool TryParseTooth(string toothText, out int? toothNumber)
    {
        string text = toothText.Trim();
        if (text.Length > 0
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
        {
            toothNumber = number;
            return true;
        }

        toothNumber = null;
        return false;
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding: 12.345 DA gives 1234.5 and then 1234 centimes,
    /// while 12.355 DA gives 1236.
    /// </summary>
    private static long ToCentimes(decimal amountDa) => (long)Math.Round(amountDa * CentimesPerDinar);

    private ConsultationActRow CreateRow()
    {
        // Each row gets its own copy of the current options and uses FormatAmount for its amounts;
        // the handler is removed when the row leaves Acts or on Reset.
        var row = new ConsultationActRow(new ObservableCollection<DentalActOption>(_actOptions), FormatAmount);
        row.PropertyChanged += OnActRowPropertyChanged;
        return row;
    }

    private void OnActsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only items listed in OldItems are unhooked; Clear raises a reset without OldItems, which
        // is why Reset unhooks rows itself.
        if (e.OldItems is not null)
        {
            foreach (ConsultationActRow row in e.OldItems.OfType<ConsultationActRow>())
            {
                row.PropertyChanged -= OnActRowPropertyChanged;
            }
        }

        UpdateTotal();
        RefreshCausalTeeth();
    }

    private void OnActRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Fee, discount and act choice change the total; tooth text changes the causal teeth.
        if (e.PropertyName is nameof(ConsultationActRow.FeeDa)
            or nameof(ConsultationActRow.DiscountDa)
            or nameof(ConsultationActRow.SelectedAct))
        {
            UpdateTotal();
        }

        if (e.PropertyName == nameof(ConsultationActRow.ToothNumberText))
        {
            RefreshCausalTeeth();
        }
    }

    private void UpdateTotal()
    {
        decimal total = Acts.Sum(static row => row.LineTotalDa);
        TotalText = FormatAmount(total);
        // Warns only when an act is chosen yet the sum is zero, e.g. one act with fee 500 and
        // discount 500.
        IsZeroTotalWarningVisible = total == 0m && Acts.Any(static row => row.SelectedAct is not null);
    }

    /// <summary>
    /// Same rounding as ToCentimes before formatting, e.g. 1500.5 DA becomes 150050 centimes.
    /// </summary>
    private string FormatAmount(decimal amountDa) => PatientTextFormatter.FormatAmountDa(_localization, (long)Math.Round(amountDa * CentimesPerDinar));

    [LoggerMessage(Level = LogLevel.Information, Message = "Consultation {ConsultationId} enregistree pour le dossier {PatientId} ({ActCount} soins)")]
    private partial void LogConsultationSaved(int consultationId, int patientId, int actCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier {PatientId} : {ToothCount} changements d'etat de dent proposes (RG-M01-015)")]
    private partial void LogToothStateProposed(int patientId, int toothCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier {PatientId} : etat de la dent {FdiNumber} applique apres consultation (RG-M01-015)")]
    private partial void LogToothStateApplied(int patientId, int fdiNumber);

    [LoggerMessage(Level = LogLevel.Information, Message = "Consultation {ConsultationId} corrigee sur le dossier {PatientId} ({ActCount} soins ajoutes)")]
    private partial void LogConsultationUpdated(int consultationId, int patientId, int actCount);

    /// <summary>
    /// Used for every API failure in this dialog, including loading and tooth-state updates.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Enregistrement de consultation en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    private void BuildActOptions()
    {
        _actOptions = _catalog
            .Select(act => new DentalActOption(
                act.Id,
                act.Code,
                _localization.CurrentLanguage == Language.Ar ? act.LabelAr : act.LabelFr,
                act.PriceCts / CentimesPerDinar))
            .ToList();
    }

    private void Close()
    {
        // Ensures EndEdit runs once per opening even if Close is reached twice.
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        _navigation.EndEdit();
    }

    private void Reset()
    {
        // Unhooked before Clear because the collection-changed handler receives no OldItems on a
        // clear.
        foreach (ConsultationActRow row in Acts)
        {
            row.PropertyChanged -= OnActRowPropertyChanged;
        }

        SelectedActRow = null;
        Acts.Clear();
        ToothStateProposals.Clear();
        _pendingToothStates = Array.Empty<PendingToothState>();
        _savedConsultationId = null;
        _waitingQueueEntryId = null;
        IsToothStatePromptOpen = false;
        _editedConsultationId = null;
        _causalToothNumber = null;
        Date = _clock.Today.ToDateTime(TimeOnly.MinValue);
        SelectedPractitioner = null;
        Reason = string.Empty;
        CausalToothText = string.Empty;
        Observation = string.Empty;
        ErrorKey = null;
        // Acts is empty here, so the total text shows zero and the warning is hidden.
        UpdateTotal();
    }

    /// <summary>
    /// One treated tooth awaiting a state decision: the act that determined it and its suggested
    /// state, if any.
    /// </summary>
    private sealed record PendingToothState(int ToothNumber, int DentalActId, ToothState? SuggestedState);
}
