using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

namespace SelvoMex.App.ViewModels.WorkOrders;

/// <summary>
/// Fiche d’un bon de travail d’appareil dentaire : création ou modification, avec la
/// chronologie des états, les changements d’état validés par le serveur et l’impression.
/// </summary>
public sealed partial class WorkOrderDialogViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>Délai d’attente de la recherche de patient pendant la frappe.</summary>
    internal const int SearchDebounceMilliseconds = 300;

    /// <summary>Nombre maximal de propositions de patients à charger.</summary>
    internal const int SuggestionPageSize = 6;

    /// <summary>Nombre minimal de caractères avant de chercher des propositions.</summary>
    internal const int SuggestionMinimumQueryLength = 2;

    private const string ToothErrorKey = "ERR_M09_03";
    private const string PromisedBeforeSentKey = "ERR_M09_04";
    private const string CancelReasonRequiredKey = "ERR_M09_07";
    private const string ReworkDateRequiredKey = "ERR_M09_08";
    private const string CostNegativeKey = "ERR_M09_09";
    private const string SettlementNeedsCostKey = "ERR_M09_12";
    private const string CostHintKey = "WorkOrders_Hint_Cost";
    private const char TeethSeparator = ',';

    private readonly IWorkOrdersApiClient _workOrders;
    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<WorkOrderDialogViewModel> _logger;
    private readonly DispatcherTimer _searchDebounceTimer;
    private int? _workOrderId;
    private WorkOrderDetailDto? _detail;
    private WorkOrderStatus _status = WorkOrderStatus.Draft;
    private int? _treatmentSessionId;
    private WorkOrderStatus? _pendingTransition;
    private int? _placementPatientId;
    private ApiException? _refusal;
    private (string Key, bool FromErrors, string? Argument)? _localMessage;

    /// <summary>Indique si la fiche est ouverte.</summary>
    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    /// <summary>Titre de la fiche.</summary>
    [ObservableProperty]
    public partial string TitleText { get; set; } = string.Empty;

    /// <summary>Numéro attribué du bon, vide avant l’enregistrement.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNumber))]
    public partial string NumberText { get; set; } = string.Empty;

    /// <summary>Indique qu’un numéro attribué est affiché.</summary>
    public bool HasNumber => NumberText.Length > 0;

    /// <summary>Statut actuel du bon.</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>Message rappelant pourquoi les champs descriptifs sont figés.</summary>
    [ObservableProperty]
    public partial string LockedNoticeText { get; set; } = string.Empty;

    /// <summary>Message d’erreur courant, nul s’il n’y en a pas.</summary>
    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>Recherche saisie pour retrouver un patient.</summary>
    [ObservableProperty]
    public partial string PatientSearchText { get; set; } = string.Empty;

    /// <summary>Propositions de patients affichées sous la saisie.</summary>
    public ObservableCollection<WorkOrderPatientSuggestion> PatientSuggestions { get; } = [];

    /// <summary>Indique que la liste des propositions est affichée.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseSuggestionsCommand))]
    public partial bool IsSuggestionsOpen { get; set; }

    /// <summary>Proposition actuellement surlignée par les touches de déplacement.</summary>
    [ObservableProperty]
    public partial WorkOrderPatientSuggestion? HighlightedSuggestion { get; set; }

    /// <summary>Indique que la recherche terminée ne propose aucun patient.</summary>
    [ObservableProperty]
    public partial bool HasNoSuggestion { get; set; }

    /// <summary>Patient actuellement rattaché au bon.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPatient))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial WorkOrderPatientSuggestion? SelectedPatient { get; set; }

    /// <summary>Indique qu’un patient est rattaché au bon.</summary>
    public bool HasSelectedPatient => SelectedPatient is not null;

    /// <summary>Indique que le patient ne peut plus être changé, le bon existant déjà.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearPatientCommand))]
    public partial bool IsPatientLocked { get; set; }

    /// <summary>Tous les laboratoires, actifs et réformés.</summary>
    public ObservableCollection<LaboratoryDto> Laboratories { get; } = [];

    /// <summary>Laboratoire choisi pour le bon.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial LaboratoryDto? SelectedLaboratory { get; set; }

    /// <summary>Nom du laboratoire à créer à la volée.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateLaboratoryCommand))]
    public partial string NewLaboratoryName { get; set; } = string.Empty;

    /// <summary>Indique qu’aucun laboratoire n’est encore reconnu.</summary>
    [ObservableProperty]
    public partial bool HasNoLaboratory { get; set; }

    /// <summary>Phrase signalant un laboratoire réformé choisi pour ce bon.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLaboratoryNotice))]
    public partial string LaboratoryNoticeText { get; set; } = string.Empty;

    /// <summary>Indique qu’une phrase signalant le laboratoire réformé est affichée.</summary>
    public bool HasLaboratoryNotice => LaboratoryNoticeText.Length > 0;

    /// <summary>Nature de l’appareil.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    public partial string WorkType { get; set; } = string.Empty;

    /// <summary>Matériau de l’appareil.</summary>
    [ObservableProperty]
    public partial string Material { get; set; } = string.Empty;

    /// <summary>Teinte de l’appareil.</summary>
    [ObservableProperty]
    public partial string Shade { get; set; } = string.Empty;

    /// <summary>Dents visées par l’appareil, numéros FDI séparés par des virgules.</summary>
    [ObservableProperty]
    public partial string TeethFdi { get; set; } = string.Empty;

    /// <summary>Indique que la nature, le matériau, la teinte, les dents et la date
    /// d’empreinte sont figés depuis l’envoi du bon au laboratoire.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AreDescriptiveFieldsEditable))]
    public partial bool AreDescriptiveFieldsLocked { get; set; }

    /// <summary>Indique que les champs descriptifs peuvent être modifiés.</summary>
    public bool AreDescriptiveFieldsEditable => !AreDescriptiveFieldsLocked;

    /// <summary>Date à laquelle l’empreinte a été prise.</summary>
    [ObservableProperty]
    public partial DateOnly? ImpressionDate { get; set; }

    /// <summary>Notes diverses du bon.</summary>
    [ObservableProperty]
    public partial string Notes { get; set; } = string.Empty;

    /// <summary>Date de livraison promise.</summary>
    [ObservableProperty]
    public partial DateOnly? PromisedDate { get; set; }

    /// <summary>Coût de l’appareil à saisir, libre tant que rien n’est réglé.</summary>
    [ObservableProperty]
    public partial string Cost { get; set; } = string.Empty;

    /// <summary>Phrase récapitulant le montant réglé au laboratoire, vide sinon.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSettlement), nameof(IsCostEditable))]
    public partial string SettlementText { get; set; } = string.Empty;

    /// <summary>Indique qu’un règlement au laboratoire est enregistré.</summary>
    public bool HasSettlement => SettlementText.Length > 0;

    /// <summary>Indique que le coût peut encore être saisi ou modifié, c’est-à-dire
    /// tant que rien n’a été réglé au laboratoire.</summary>
    public bool IsCostEditable => !HasSettlement;

    /// <summary>Phrase indiquant le motif d’annulation, vide s’il n’y en a pas.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCancelReason))]
    public partial string CancelReasonText { get; set; } = string.Empty;

    /// <summary>Indique un motif d’annulation enregistré sur le bon.</summary>
    public bool HasCancelReason => CancelReasonText.Length > 0;

    /// <summary>Action principale proposée selon le statut courant.</summary>
    [ObservableProperty]
    public partial WorkOrderTransitionOption? PrimaryAction { get; set; }

    /// <summary>Action d’annulation du bon.</summary>
    [ObservableProperty]
    public partial WorkOrderTransitionOption? CancelAction { get; set; }

    /// <summary>Actions secondaires affichées en plus de la principale.</summary>
    public ObservableCollection<WorkOrderTransitionOption> SecondaryActions { get; } = [];

    /// <summary>Indique que la chronologie des états est affichée.</summary>
    public bool HasTimeline => Timeline.Count > 0;

    /// <summary>États successivement atteints du bon.</summary>
    public ObservableCollection<WorkOrderTimelineStep> Timeline { get; } = [];

    /// <summary>Indique que le bon peut recevoir son règlement.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartSettlementCommand))]
    public partial bool CanSettle { get; set; }

    /// <summary>Indique que le bon peut être supprimé.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskDeleteCommand))]
    public partial bool CanDelete { get; set; }

    /// <summary>Indique que la visionneuse d’impression peut être ouverte.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
    public partial bool CanPrint { get; set; }

    /// <summary>Indique que le sous-dialogue de transition est affiché.</summary>
    [ObservableProperty]
    public partial bool IsTransitionPromptOpen { get; set; }

    /// <summary>Titre du sous-dialogue de transition.</summary>
    [ObservableProperty]
    public partial string TransitionTitleText { get; set; } = string.Empty;

    /// <summary>Indique que le sous-dialogue demande la date d’envoi, transition vers l’envoyé.</summary>
    [ObservableProperty]
    public partial bool NeedsSentAt { get; set; }

    /// <summary>Indique que le sous-dialogue demande la date de livraison promise.</summary>
    [ObservableProperty]
    public partial bool NeedsPromisedDate { get; set; }

    /// <summary>Indique que la transition renvoie au laboratoire un bon en retouche.</summary>
    [ObservableProperty]
    public partial bool IsRework { get; set; }

    /// <summary>Indique que le sous-dialogue demande le motif d’annulation.</summary>
    [ObservableProperty]
    public partial bool NeedsCancelReason { get; set; }

    /// <summary>Date d’envoi saisie dans le sous-dialogue.</summary>
    [ObservableProperty]
    public partial DateOnly TransitionSentAt { get; set; }

    /// <summary>Date de livraison promise saisie dans le sous-dialogue.</summary>
    [ObservableProperty]
    public partial DateOnly? TransitionPromisedDate { get; set; }

    /// <summary>Motif d’annulation saisi dans le sous-dialogue.</summary>
    [ObservableProperty]
    public partial string CancelReason { get; set; } = string.Empty;

    /// <summary>Indique que le sous-dialogue de règlement est affiché.</summary>
    [ObservableProperty]
    public partial bool IsSettlementOpen { get; set; }

    /// <summary>Montant du coût saisi dans le sous-dialogue.</summary>
    [ObservableProperty]
    public partial string SettlementAmount { get; set; } = string.Empty;

    /// <summary>Indique que le sous-dialogue de rangement des dents est affiché.</summary>
    [ObservableProperty]
    public partial bool IsPlacementPromptOpen { get; set; }

    /// <summary>Dents proposées au rangement, une par ligne avec son choix.</summary>
    public ObservableCollection<WorkOrderToothProposal> PlacementTeeth { get; } = [];

    /// <summary>Indique que le sous-dialogue de proposition de rendez-vous est affiché.</summary>
    [ObservableProperty]
    public partial bool IsTryInPromptOpen { get; set; }

    /// <summary>Indique que la confirmation de suppression est affichée.</summary>
    [ObservableProperty]
    public partial bool IsDeleteConfirmationOpen { get; set; }

    /// <summary>Message de confirmation de suppression, il nomme le numéro du bon.</summary>
    [ObservableProperty]
    public partial string DeleteMessageText { get; set; } = string.Empty;

    /// <summary>Prévisualisation commune aux modules d’impression.</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Indique que la visionneuse d’impression recouvre la fiche.</summary>
    private bool IsCoveredByPreview
    {
        get { return PrintPreview.IsOpen; }
    }

    /// <summary>
    /// Initialise une instance de la classe <see cref="WorkOrderDialogViewModel"/>.
    /// </summary>
    /// <param name="workOrders">Client des bons de travail.</param>
    /// <param name="patients">Client des patients, source des propositions.</param>
    /// <param name="localization">Service de localisation.</param>
    /// <param name="clock">Horloge calendaire locale.</param>
    /// <param name="messenger">Messenger applicatif.</param>
    /// <param name="printPreview">Prévisualisation commune d’impression.</param>
    /// <param name="logger">Journal applicatif.</param>
    public WorkOrderDialogViewModel(
        IWorkOrdersApiClient workOrders,
        IPatientsApiClient patients,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        PrintPreviewViewModel printPreview,
        ILogger<WorkOrderDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _workOrders = workOrders;
        _patients = patients;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        PrintPreview = printPreview;
        _searchDebounceTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds),
        };
        _searchDebounceTimer.Tick += OnSearchDebounceTick;
        // The static lambda captures nothing and reaches the instance only through the recipient
        // argument.
        messenger.Register<WorkOrderDialogViewModel, LanguageChangedMessage>(
            this,
            static (recipient, message) => recipient.Receive(message));
        // TransitionSentAt is not nullable, so it starts at today's date until a send prompt sets
        // it again.
        TransitionSentAt = clock.Today;
        ApplyTexts();
    }

    /// <summary>
    /// Se produit lorsqu’un enregistrement, un changement d’état ou un règlement réussit.
    /// </summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Ouvre la fiche sur un nouveau bon ou sur un bon existant.
    /// </summary>
    /// <param name="workOrderId">Identifiant du bon, nul pour un nouveau bon.</param>
    /// <returns>Tâche asynchrone.</returns>
    public async Task OpenAsync(int? workOrderId)
    {
        // Reset runs first so nothing from a previously opened order is left behind. The order id
        // is then set so that ApplyTexts picks the create or edit title before loading starts.
        Reset();
        _workOrderId = workOrderId;
        // The patient of an existing order cannot be changed, so the lock is set even before its
        // detail arrives.
        IsPatientLocked = workOrderId is not null;
        ApplyTexts();
        // The fiche opens before loading so the busy state is visible. Only an ApiException is
        // shown as an error, and any other exception leaves the method.
        IsOpen = true;
        IsBusy = true;
        try
        {
            // Laboratories must be loaded before the detail is applied, because ResolveLaboratory
            // looks the order's laboratory up in this list.
            await LoadLaboratoriesAsync();
            if (workOrderId is int id)
            {
                WorkOrderDetailDto detail = await _workOrders
                    .GetWorkOrderAsync(id, CancellationToken.None);
                ApplyDetail(detail);
            }

            // The texts are applied again because the detail changes the status, the number and
            // the locked notice.
            ApplyTexts();
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Enregistre le bon : création ou mise à jour.
    /// </summary>
    /// <returns>Tâche asynchrone de l’enregistrement.</returns>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Save does nothing while the preview is open or without a patient and a laboratory, even
        // if invoked without checking CanExecute.
        if (IsCoveredByPreview
            || SelectedPatient is not { } patient
            || SelectedLaboratory is not { } laboratory)
        {
            return;
        }

        // Teeth are checked before the cost, and only the first invalid tooth is reported. The
        // text is then sent trimmed but otherwise as typed.
        string? invalidTooth = FindInvalidTooth(TeethFdi);
        if (invalidTooth is not null)
        {
            ApplyLocalMessage(ToothErrorKey, true, invalidTooth);
            return;
        }

        // TryReadCost has already set the error message when it returns false.
        if (!TryReadCost(Cost, out long costCts))
        {
            return;
        }

        var request = new SaveWorkOrderRequest(
            patient.Id,
            laboratory.Id,
            _treatmentSessionId,
            WorkType.Trim(),
            OrNull(Material),
            OrNull(Shade),
            OrNull(TeethFdi),
            ImpressionDate,
            PromisedDate,
            costCts,
            OrNull(Notes));
        ClearError();
        IsBusy = true;
        try
        {
            // An order with an id is updated, and a new one is created otherwise.
            WorkOrderDetailDto detail = _workOrderId is int id
                ? await _workOrders
                    .UpdateAsync(id, request, CancellationToken.None)
                : await _workOrders.CreateAsync(request, CancellationToken.None);
            ApplyDetail(detail);
            ApplyTexts();
            LogWorkOrderSaved(detail.Row.Id, detail.Row.Number);
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Indique que l’enregistrement est possible.</summary>
    /// <returns><see langword="true"/> si le patient, le laboratoire et la nature sont saisis.</returns>
    private bool CanSave()
    {
        return SelectedPatient is not null
            && SelectedLaboratory is not null
            && !string.IsNullOrWhiteSpace(WorkType);
    }

    /// <summary>Ferme la fiche ou le sous-dialogue affiché.</summary>
    [RelayCommand]
    private void Close()
    {
        // While the print preview covers the fiche, Close does nothing, so the fiche underneath is
        // not closed from behind the preview.
        if (IsCoveredByPreview)
        {
            return;
        }

        // Each call closes only the innermost open layer, in this order. The fiche itself closes
        // only when no suggestion list or sub-dialog is open.
        if (IsSuggestionsOpen)
        {
            CloseSuggestions();
            return;
        }

        if (IsPlacementPromptOpen)
        {
            ClosePlacementPrompt();
            return;
        }

        if (IsTryInPromptOpen)
        {
            IsTryInPromptOpen = false;
            return;
        }

        if (IsTransitionPromptOpen)
        {
            DismissTransition();
            return;
        }

        if (IsSettlementOpen)
        {
            DismissSettlement();
            return;
        }

        if (IsDeleteConfirmationOpen)
        {
            DismissDelete();
            return;
        }

        // The timer is stopped so a pending search does not run against a closed fiche.
        _searchDebounceTimer.Stop();
        IsOpen = false;
        ClearError();
    }

    /// <summary>
    /// Recharge les propositions de patients d’après la saisie courante.
    /// </summary>
    /// <returns>Tâche asynchrone du chargement.</returns>
    [RelayCommand]
    private async Task RefreshSuggestionsAsync()
    {
        string query = PatientSearchText.Trim();
        if (IsPatientLocked || query.Length < SuggestionMinimumQueryLength)
        {
            CloseSuggestions();
            return;
        }

        try
        {
            PagedResult<PatientListItemDto> page = await _patients.SearchAsync(
                query, 1, SuggestionPageSize, CancellationToken.None);
            // The query is compared again after the await because the user may have kept typing
            // while the search ran. Results for an older query are dropped so they never replace
            // the suggestions of a newer search, which the debounce timer has already scheduled.
            if (!string.Equals(query, PatientSearchText.Trim(),
                StringComparison.Ordinal))
            {
                return;
            }

            PatientSuggestions.Clear();
            foreach (PatientListItemDto patient in page.Items)
            {
                PatientSuggestions.Add(ToSuggestion(patient));
            }

            // HasNoSuggestion is set only after a completed search, so an empty list does not show
            // "no result" while a search is still pending.
            HasNoSuggestion = PatientSuggestions.Count == 0;
            IsSuggestionsOpen = true;
        }
        catch (ApiException exception)
        {
            // A failed suggestion search is only logged at Debug level and closes the list. No
            // error is shown on the fiche.
            LogSuggestionsFailed(exception.StatusCode, exception.ErrorCode);
            CloseSuggestions();
        }
    }

    /// <summary>Ferme la liste des patients proposés.</summary>
    [RelayCommand(CanExecute = nameof(IsSuggestionsOpen))]
    private void CloseSuggestions()
    {
        IsSuggestionsOpen = false;
        PatientSuggestions.Clear();
    }

    /// <summary>Surligne la proposition suivante de la liste.</summary>
    [RelayCommand]
    private void SelectNextSuggestion()
    {
        MoveSuggestion(+1);
    }

    /// <summary>Surligne la proposition précédente de la liste.</summary>
    [RelayCommand]
    private void SelectPreviousSuggestion()
    {
        MoveSuggestion(-1);
    }

    /// <summary>Rattache un patient proposé ou celui surligné au bon.</summary>
    /// <param name="suggestion">Proposition choisie, nulle pour celle surlignée.</param>
    [RelayCommand]
    private void ChoosePatient(WorkOrderPatientSuggestion? suggestion)
    {
        if (IsPatientLocked) { return; }
        WorkOrderPatientSuggestion? chosen = suggestion ?? HighlightedSuggestion;
        if (chosen is null)
        {
            return;
        }

        // SelectedPatient must be set before PatientSearchText. OnPatientSearchTextChanged then
        // finds the text equal to the selected patient's FullName, so it keeps the patient and
        // does not restart the debounce timer. In the other order, the previous or null selection
        // would be compared with the new text, and a search would fire 300 ms after the choice.
        SelectedPatient = chosen;
        PatientSearchText = chosen.FullName;
        CloseSuggestions();
        ClearError();
    }

    /// <summary>Retire le patient déjà rattaché au bon.</summary>
    [RelayCommand(CanExecute = nameof(CanClearPatient))]
    private void ClearPatient()
    {
        SelectedPatient = null;
        PatientSearchText = string.Empty;
        CloseSuggestions();
    }

    private bool CanClearPatient()
    {
        return !IsPatientLocked;
    }

    /// <summary>Crée un laboratoire au nom saisi et le rattache au bon.</summary>
    /// <returns>Tâche asynchrone de la création.</returns>
    [RelayCommand(CanExecute = nameof(CanCreateLaboratory))]
    private async Task CreateLaboratoryAsync()
    {
        string name = NewLaboratoryName.Trim();
        ClearError();
        IsBusy = true;
        try
        {
            var request = new SaveLaboratoryRequest(name, null, null, null);
            LaboratoryDto laboratory = await _workOrders
                .CreateLaboratoryAsync(request, CancellationToken.None);
            Laboratories.Add(laboratory);
            SelectedLaboratory = laboratory;
            NewLaboratoryName = string.Empty;
            HasNoLaboratory = false;
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Indique que la création d’un laboratoire est possible.</summary>
    /// <returns><see langword="true"/> si un nom non vide est saisi.</returns>
    private bool CanCreateLaboratory()
    {
        return !string.IsNullOrWhiteSpace(NewLaboratoryName);
    }

    /// <summary>Efface la date d’empreinte sans en choisir une autre.</summary>
    [RelayCommand]
    private void ClearImpressionDate()
    {
        ImpressionDate = null;
    }

    /// <summary>Efface la date de livraison promise sans en choisir une autre.</summary>
    [RelayCommand]
    private void ClearPromisedDate()
    {
        PromisedDate = null;
    }

    /// <summary>Démarre une transition, demande les données nécessaires ou l’applique.</summary>
    /// <param name="option">Transition choisie.</param>
    /// <returns>Tâche asynchrone de la transition éventuelle.</returns>
    [RelayCommand]
    private async Task StartTransitionAsync(WorkOrderTransitionOption? option)
    {
        if (IsCoveredByPreview || option is null || _workOrderId is null)
        {
            return;
        }

        _pendingTransition = option.TargetStatus;
        NeedsSentAt = option.TargetStatus == WorkOrderStatus.Sent;
        NeedsPromisedDate = option.TargetStatus == WorkOrderStatus.Sent;
        // Sending again from TryIn is a rework. It uses its own title and requires a new promised
        // date strictly after today.
        IsRework = option.TargetStatus == WorkOrderStatus.Sent
            && _status == WorkOrderStatus.TryIn;
        NeedsCancelReason = option.TargetStatus == WorkOrderStatus.Cancelled;
        // Only Sent and Cancelled need input. Every other target is sent to the server straight
        // away, without opening the prompt.
        if (!NeedsSentAt && !NeedsCancelReason)
        {
            await ApplyTransitionAsync();
            return;
        }

        TransitionSentAt = _clock.Today;
        CancelReason = string.Empty;
        // For a first send, the current promised date is offered again only if it is not before
        // the proposed send date. A rework always starts with an empty date so that a new one must
        // be chosen.
        TransitionPromisedDate = !IsRework
            && PromisedDate is { } promised
            && promised >= TransitionSentAt
            ? promised
            : null;
        ClearError();
        ApplyTexts();
        IsTransitionPromptOpen = true;
    }

    /// <summary>Confirme la transition saisie dans le sous-dialogue.</summary>
    /// <returns>Tâche asynchrone du changement d’état.</returns>
    [RelayCommand]
    private async Task ConfirmTransitionAsync()
    {
        if (IsRework)
        {
            // A rework needs a promised date later than today. Today itself, an earlier date or no
            // date is refused.
            if (TransitionPromisedDate is not { } promised || promised <= _clock.Today)
            {
                ApplyLocalMessage(ReworkDateRequiredKey, true, null);
                return;
            }
        }

        // For a normal send the promised date is optional and is checked only when given. A date
        // equal to the send date is accepted.
        if (NeedsPromisedDate
            && TransitionPromisedDate is { } requested
            && requested < TransitionSentAt)
        {
            ApplyLocalMessage(PromisedBeforeSentKey, true, null);
            return;
        }

        if (NeedsCancelReason && string.IsNullOrWhiteSpace(CancelReason))
        {
            ApplyLocalMessage(CancelReasonRequiredKey, true, null);
            return;
        }

        await ApplyTransitionAsync();
    }

    /// <summary>Ferme le sous-dialogue de transition sans rien changer.</summary>
    [RelayCommand]
    private void DismissTransition()
    {
        IsTransitionPromptOpen = false;
        _pendingTransition = null;
        NeedsSentAt = false;
        NeedsPromisedDate = false;
        IsRework = false;
        NeedsCancelReason = false;
        ClearError();
    }

    /// <summary>Applique la transition en attente auprès du serveur.</summary>
    /// <returns>Tâche asynchrone du changement d’état.</returns>
    private async Task ApplyTransitionAsync()
    {
        if (_workOrderId is not { } workOrderId
            || _pendingTransition is not { } target)
        {
            return;
        }

        // Each optional field is sent only when the prompt asked for it. Otherwise it is null,
        // whatever value the prompt fields still hold from earlier.
        var request = new ChangeWorkOrderStatusRequest(
            target,
            NeedsSentAt ? TransitionSentAt : null,
            NeedsPromisedDate ? TransitionPromisedDate : null,
            NeedsCancelReason ? CancelReason.Trim() : null);
        ClearError();
        IsBusy = true;
        try
        {
            ChangeWorkOrderStatusResultDto result = await _workOrders
                .ChangeStatusAsync(workOrderId, request, CancellationToken.None);
            ApplyDetail(result.Detail);
            ApplyTexts();
            LogTransitionApplied(workOrderId, target);
            // The prompt closes and the pending target is cleared only after the server accepts.
            // On an ApiException both stay as they are, so the user can correct the input and
            // confirm again.
            IsTransitionPromptOpen = false;
            _pendingTransition = null;
            Completed?.Invoke(this, EventArgs.Empty);
            // The server may propose both a tooth placement and a try-in appointment after one
            // transition. Both prompts can then be open, and Close dismisses the placement prompt
            // first.
            if (result.Placement is { } placement)
            {
                OpenPlacementPrompt(placement);
            }

            if (result.TryInAppointmentSuggested)
            {
                IsTryInPromptOpen = true;
            }
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ouvre le sous-dialogue de règlement du laboratoire.</summary>
    [RelayCommand(CanExecute = nameof(CanSettle))]
    private void StartSettlement()
    {
        // The amount is prefilled with the order's current cost, or left empty when no detail is
        // loaded.
        SettlementAmount = _detail is null
            ? string.Empty
            : WorkOrderText.FormatAmount(_detail.Row.CostCts);
        ClearError();
        IsSettlementOpen = true;
    }

    /// <summary>Règle le laboratoire et passe le bon à l’état réglé.</summary>
    /// <returns>Tâche asynchrone du règlement.</returns>
    [RelayCommand]
    private async Task ConfirmSettlementAsync()
    {
        if (_workOrderId is not { } workOrderId)
        {
            return;
        }

        if (!WorkOrderText.TryParseAmountCts(SettlementAmount, out long amountCts))
        {
            ApplyLocalMessage(CostHintKey, false, null);
            return;
        }

        // A settlement needs a positive amount. For example, "0" is refused with
        // SettlementNeedsCostKey, while a blank or unreadable text already stopped above with the
        // format hint.
        if (amountCts <= 0)
        {
            ApplyLocalMessage(SettlementNeedsCostKey, true, null);
            return;
        }

        ClearError();
        IsBusy = true;
        try
        {
            var request = new SettleWorkOrderRequest(amountCts);
            WorkOrderDetailDto detail = await _workOrders
                .SettleAsync(workOrderId, request, CancellationToken.None);
            ApplyDetail(detail);
            ApplyTexts();
            LogSettlementRecorded(workOrderId, amountCts);
            IsSettlementOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ferme le sous-dialogue de règlement sans rien changer.</summary>
    [RelayCommand]
    private void DismissSettlement()
    {
        IsSettlementOpen = false;
        ClearError();
    }

    /// <summary>Applique les états proposés aux dents rangées dans le bon.</summary>
    /// <returns>Tâche asynchrone des mises à jour de l’odontogramme.</returns>
    [RelayCommand]
    private async Task ConfirmPlacementAsync()
    {
        if (_placementPatientId is not { } patientId)
        {
            return;
        }

        // Teeth whose chosen option has no state are left unchanged. ToList takes the choices
        // once, before any await, so the loop works on a fixed list.
        var updates = PlacementTeeth
            .Where(static tooth => tooth.SelectedOption.State is not null)
            .Select(static tooth => (
                tooth.ToothNumber,
                State: (ToothState)tooth.SelectedOption.State!))
            .ToList();
        ClearError();
        IsBusy = true;
        try
        {
            // Teeth are updated one after another. If one call fails, the loop stops there,
            // earlier teeth are already updated on the server, and the prompt stays open with the
            // error.
            foreach ((int toothNumber, ToothState state) in updates)
            {
                await _patients.UpdateToothStateAsync(
                    patientId,
                    toothNumber,
                    new UpdateToothStateRequest(state, null),
                    CancellationToken.None);
                LogToothStateApplied(patientId, toothNumber);
            }
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // This is reached only when every update succeeded, because the catch block returns before
        // it.
        ClosePlacementPrompt();
    }

    /// <summary>Ferme le sous-dialogue de rangement sans rien changer.</summary>
    [RelayCommand]
    private void SkipPlacement()
    {
        ClosePlacementPrompt();
    }

    /// <summary>Ferme le sous-dialogue de proposition de rendez-vous.</summary>
    [RelayCommand]
    private void DismissTryIn()
    {
        IsTryInPromptOpen = false;
    }

    /// <summary>Affiche la confirmation de suppression du bon au brouillon.</summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void AskDelete()
    {
        ClearError();
        ApplyTexts();
        IsDeleteConfirmationOpen = true;
    }

    /// <summary>Supprime le bon au brouillon et ferme la fiche.</summary>
    /// <returns>Tâche asynchrone de la suppression.</returns>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (_workOrderId is not { } workOrderId)
        {
            return;
        }

        ClearError();
        IsBusy = true;
        try
        {
            await _workOrders.DeleteAsync(workOrderId, CancellationToken.None);
            LogWorkOrderDeleted(workOrderId);
            // The fiche closes only after a successful delete. On failure the confirmation stays
            // open with the error.
            IsDeleteConfirmationOpen = false;
            IsOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            ApplyApiError(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ferme la confirmation de suppression sans rien changer.</summary>
    [RelayCommand]
    private void DismissDelete()
    {
        IsDeleteConfirmationOpen = false;
        ClearError();
    }

    /// <summary>Ouvre la visionneuse d’impression du bon.</summary>
    /// <returns>Tâche asynchrone de l’ouverture.</returns>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAsync()
    {
        if (_workOrderId is not { } workOrderId)
        {
            return;
        }

        await PrintPreview.OpenForEmissionAsync(
            DocumentType.WorkOrder,
            workOrderId,
            null,
            null);
    }

    /// <summary>Charge les laboratoires, actifs et réformés, pour le sélecteur.</summary>
    /// <returns>Tâche asynchrone du chargement.</returns>
    private async Task LoadLaboratoriesAsync()
    {
        IReadOnlyList<LaboratoryDto> laboratories = await _workOrders
            .GetLaboratoriesAsync(false, CancellationToken.None);
        Laboratories.Clear();
        foreach (LaboratoryDto laboratory in laboratories)
        {
            Laboratories.Add(laboratory);
        }

        HasNoLaboratory = Laboratories.Count == 0;
    }

    /// <summary>Alimente la fiche d’après le détail d’un bon.</summary>
    /// <param name="detail">Détail fourni par le serveur.</param>
    private void ApplyDetail(WorkOrderDetailDto detail)
    {
        WorkOrderRowDto row = detail.Row;
        _detail = detail;
        // After a create, the id returned by the server is stored here. A later save on the same
        // fiche therefore goes to UpdateAsync instead of creating a second order.
        _workOrderId = row.Id;
        _status = row.Status;
        _treatmentSessionId = detail.TreatmentSessionId;
        NumberText = row.Number;
        // The patient is locked before PatientSearchText is assigned below.
        // OnPatientSearchTextChanged then returns at once, and loading an existing order never
        // starts a patient search.
        IsPatientLocked = true;
        SelectedPatient = new WorkOrderPatientSuggestion(
            row.PatientId, row.PatientName, string.Empty, string.Empty);
        PatientSearchText = row.PatientName;
        SelectedLaboratory = ResolveLaboratory(detail);
        WorkType = row.WorkType;
        Material = detail.Material ?? string.Empty;
        Shade = detail.Shade ?? string.Empty;
        TeethFdi = row.TeethFdi ?? string.Empty;
        ImpressionDate = detail.ImpressionDate;
        Notes = detail.Notes ?? string.Empty;
        PromisedDate = row.PromisedDate;
        Cost = WorkOrderText.FormatAmount(row.CostCts);
        AreDescriptiveFieldsLocked = detail.AreDescriptiveFieldsLocked;
        CanSettle = detail.CanSettle;
        CanDelete = detail.CanDelete;
        // Printing is allowed only once the order exists on the server, because the preview is
        // opened by its id.
        CanPrint = true;
        BuildTimeline(detail);
        BuildActions(detail);
    }

    /// <summary>
    /// Retrouve le laboratoire du bon et l’ajoute à la liste s’il y manque.
    /// </summary>
    /// <param name="detail">Détail fourni par le serveur.</param>
    /// <returns>Laboratoire du bon.</returns>
    private LaboratoryDto ResolveLaboratory(WorkOrderDetailDto detail)
    {
        WorkOrderRowDto row = detail.Row;
        LaboratoryDto? existing = Laboratories
            .FirstOrDefault(laboratory => laboratory.Id == row.LaboratoryId);
        if (existing is not null)
        {
            return existing;
        }

        // When the order's laboratory is not in the loaded list, an entry is built from the row's
        // id and name and appended, so the selector can still show the current choice.
        var inactive = new LaboratoryDto(
            row.LaboratoryId, row.LaboratoryName, null, null, null, false, 0);
        Laboratories.Add(inactive);
        return inactive;
    }

    /// <summary>Reconstitue la chronologie des états atteints par le bon.</summary>
    /// <param name="detail">Détail fourni par le serveur.</param>
    private void BuildTimeline(WorkOrderDetailDto detail)
    {
        Timeline.Clear();
        // All three steps are always added, even without dates, so HasTimeline is true as soon as
        // a detail has been applied. TryIn has no step.
        Timeline.Add(WorkOrderTimelineStep.Create(
            _localization, WorkOrderStatus.Sent, detail.SentAt));
        Timeline.Add(WorkOrderTimelineStep.Create(
            _localization, WorkOrderStatus.Received, detail.ReceivedAt));
        Timeline.Add(WorkOrderTimelineStep.Create(
            _localization, WorkOrderStatus.Placed, detail.PlacedAt));
        OnPropertyChanged(nameof(HasTimeline));
    }

    /// <summary>Construit les actions proposées par le workflow du bon.</summary>
    /// <param name="detail">Détail fourni par le serveur.</param>
    private void BuildActions(WorkOrderDetailDto detail)
    {
        SecondaryActions.Clear();
        PrimaryAction = null;
        CancelAction = null;
        WorkOrderStatus current = detail.Row.Status;
        List<WorkOrderTransitionOption> options = detail.AllowedTransitions
            .Select(target => WorkOrderTransitionOption.Create(_localization, current, target))
            .ToList();
        // Cancellation is kept apart from the cyclic actions and shown through its own action,
        // whatever the current status.
        CancelAction = options.FirstOrDefault(
            option => option.TargetStatus == WorkOrderStatus.Cancelled);
        List<WorkOrderTransitionOption> cyclic = options
            .Where(option => option.TargetStatus != WorkOrderStatus.Cancelled)
            .OrderBy(option => CycleRank(option.TargetStatus))
            .ToList();
        int currentRank = CycleRank(current);
        // The primary action is the lowest allowed target ranked after the current status, which
        // is the next forward step. If no target ranks higher, the lowest-ranked target is used
        // instead. For example, from TryIn (rank 3) with Sent, Placed and Cancelled allowed, the
        // cyclic list is Sent (1) then Placed (4). Placed becomes primary, Sent becomes secondary,
        // and Cancelled goes to CancelAction.
        PrimaryAction = cyclic
            .FirstOrDefault(option => CycleRank(option.TargetStatus) > currentRank)
            ?? cyclic.FirstOrDefault();
        // The options are compared by reference, so only the chosen primary instance is left out
        // of the secondary list.
        foreach (WorkOrderTransitionOption option in cyclic.Where(
            option => !ReferenceEquals(option, PrimaryAction)))
        {
            SecondaryActions.Add(option);
        }
    }

    /// <summary>
    /// Ouvre le sous-dialogue de rangement des dents proposées par le serveur.
    /// </summary>
    /// <param name="placement">Proposition de rangement.</param>
    private void OpenPlacementPrompt(WorkOrderPlacementProposalDto placement)
    {
        _placementPatientId = placement.PatientId;
        PlacementTeeth.Clear();
        foreach (int toothNumber in placement.Teeth)
        {
            PlacementTeeth.Add(WorkOrderToothProposal.Create(
                _localization, toothNumber, placement.ProposedStates));
        }

        // The patient id is kept even when the proposal lists no teeth, but the prompt opens only
        // for a non-empty list.
        IsPlacementPromptOpen = PlacementTeeth.Count > 0;
    }

    /// <summary>Ferme le sous-dialogue de rangement et vide ses données.</summary>
    private void ClosePlacementPrompt()
    {
        IsPlacementPromptOpen = false;
        PlacementTeeth.Clear();
        _placementPatientId = null;
    }

    /// <summary>Remet la fiche à son état initial pour un nouveau bon.</summary>
    private void Reset()
    {
        _searchDebounceTimer.Stop();
        _detail = null;
        _workOrderId = null;
        _status = WorkOrderStatus.Draft;
        _treatmentSessionId = null;
        _pendingTransition = null;
        SettlementText = string.Empty;
        CancelReasonText = string.Empty;
        NumberText = string.Empty;
        IsPatientLocked = false;
        SelectedPatient = null;
        PatientSearchText = string.Empty;
        CloseSuggestions();
        SelectedLaboratory = null;
        NewLaboratoryName = string.Empty;
        HasNoLaboratory = false;
        WorkType = string.Empty;
        Material = string.Empty;
        Shade = string.Empty;
        TeethFdi = string.Empty;
        ImpressionDate = null;
        Notes = string.Empty;
        AreDescriptiveFieldsLocked = false;
        PromisedDate = null;
        Cost = string.Empty;
        PrimaryAction = null;
        CancelAction = null;
        SecondaryActions.Clear();
        Timeline.Clear();
        OnPropertyChanged(nameof(HasTimeline));
        CanSettle = false;
        CanDelete = false;
        CanPrint = false;
        IsTransitionPromptOpen = false;
        NeedsSentAt = false;
        NeedsPromisedDate = false;
        IsRework = false;
        NeedsCancelReason = false;
        TransitionSentAt = _clock.Today;
        TransitionPromisedDate = null;
        CancelReason = string.Empty;
        IsSettlementOpen = false;
        SettlementAmount = string.Empty;
        IsTryInPromptOpen = false;
        IsDeleteConfirmationOpen = false;
        ClosePlacementPrompt();
        ClearError();
    }

    /// <summary>Applique les libellés courants aux éléments pilotés par la réponse.</summary>
    private void ApplyTexts()
    {
        TitleText = _localization.GetString(
            _workOrderId is null
                ? "WorkOrders_Entry_CreateTitle"
                : "WorkOrders_Entry_EditTitle");
        StatusText = _workOrderId is null
            ? string.Empty
            : WorkOrderText.FormatStatus(_localization, _status);
        LockedNoticeText = AreDescriptiveFieldsLocked
            ? _localization.GetString("WorkOrders_Entry_LockedNotice")
            : string.Empty;
        // This notice is recomputed on each laboratory change through OnSelectedLaboratoryChanged.
        LaboratoryNoticeText = SelectedLaboratory is { IsActive: false }
            ? _localization.GetString("WorkOrders_Entry_InactiveLaboratoryNotice")
            : string.Empty;
        DeleteMessageText = _localization.GetFormattedString(
            "WorkOrders_Delete_Message", NumberText);
        // The title depends on the pending target and on IsRework, so StartTransitionAsync sets
        // both before it calls ApplyTexts.
        TransitionTitleText = _pendingTransition switch
        {
            WorkOrderStatus.Sent => _localization.GetString(
                IsRework ? "WorkOrders_Prompt_Rework_Title" : "WorkOrders_Prompt_Send_Title"),
            WorkOrderStatus.Cancelled => _localization.GetString("WorkOrders_Prompt_Cancel_Title"),
            _ => string.Empty,
        };
        ApplyDetailTexts();
        ApplyErrorText();
    }

    /// <summary>Applique les phrases dépendant du bon affiché.</summary>
    private void ApplyDetailTexts()
    {
        if (_detail is not { } detail)
        {
            SettlementText = string.Empty;
            CancelReasonText = string.Empty;
            return;
        }

        // A settled amount from the server fills SettlementText. That also sets HasSettlement and
        // makes the cost read-only through IsCostEditable.
        SettlementText = detail.SettledAmountCts is { } amountCts
            ? _localization.GetFormattedString(
                "WorkOrders_Settlement_Done",
                WorkOrderText.FormatAmountDa(_localization, amountCts))
            : string.Empty;
        CancelReasonText = detail.CancelReason is { } reason
            ? _localization.GetFormattedString("WorkOrders_Entry_CancelReason", reason)
            : string.Empty;
    }

    /// <summary>
    /// Délie le patient choisi si la saisie change et relance la recherche différée.
    /// </summary>
    /// <param name="value">Nouvelle saisie.</param>
    partial void OnPatientSearchTextChanged(string value)
    {
        if (IsPatientLocked)
        {
            return;
        }

        // The comparison is ordinal, so any edit unlinks the patient, even one that changes only
        // letter case or adds a space.
        if (SelectedPatient is { } patient
            && !string.Equals(value, patient.FullName, StringComparison.Ordinal))
        {
            SelectedPatient = null;
        }

        // The list closes at once for a short query, but the timer below is still restarted.
        // RefreshSuggestionsAsync then finds the query too short and closes the list again.
        if (value.Trim().Length < SuggestionMinimumQueryLength)
        {
            CloseSuggestions();
        }

        _searchDebounceTimer.Stop();
        // The timer is stopped and restarted on every keystroke, so a search runs only once typing
        // has paused for SearchDebounceMilliseconds. No search is scheduled while the text still
        // matches the linked patient.
        if (SelectedPatient is null)
        {
            _searchDebounceTimer.Start();
        }
    }

    /// <summary>Efface le surlignement et l’absence de résultat à la fermeture de la liste.</summary>
    /// <param name="value">Nouvel état d’ouverture.</param>
    partial void OnIsSuggestionsOpenChanged(bool value)
    {
        // Closing the list always drops the highlight and the "no result" flag, so a reopened list
        // starts clean.
        if (!value)
        {
            HighlightedSuggestion = null;
            HasNoSuggestion = false;
        }
    }

    /// <summary>Relit les libellés après le choix d’un laboratoire.</summary>
    /// <param name="value">Laboratoire choisi.</param>
    partial void OnSelectedLaboratoryChanged(LaboratoryDto? value)
    {
        ApplyTexts();
    }

    /// <summary>Recharge les propositions de patients à la fin du délai de saisie.</summary>
    /// <param name="sender">Minuteur à l’origine de l’événement.</param>
    /// <param name="e">Arguments de l’événement.</param>
    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // The timer is stopped on its first tick, so each pause in typing triggers a single
        // search.
        _searchDebounceTimer.Stop();
        RefreshSuggestionsCommand.Execute(null);
    }

    /// <summary>Applique un refus de l’API au texte d’erreur et à la journalisation.</summary>
    /// <param name="exception">Exception applicative renvoyée par l’API.</param>
    private void ApplyApiError(ApiException exception)
    {
        // The exception is kept instead of its text, and the local message is dropped. Only one
        // error source is active at a time, and the text can be rebuilt in the new language on a
        // language change.
        _refusal = exception;
        _localMessage = null;
        ApplyErrorText();
        int statusCode = exception.StatusCode;
        string? errorCode = exception.ErrorCode;
        LogApiCallFailed(statusCode, errorCode);
    }

    /// <summary>
    /// Applique un refus détecté localement et non par le serveur.
    /// </summary>
    /// <param name="key">Clé de localisation du refus.</param>
    /// <param name="fromErrors">Indique que la clé vient du catalogue des erreurs.</param>
    /// <param name="argument">Argument de gabarit du refus, nul s’il n’y en a pas.</param>
    private void ApplyLocalMessage(string key, bool fromErrors, string? argument)
    {
        _refusal = null;
        _localMessage = (key, fromErrors, argument);
        ApplyErrorText();
    }

    /// <summary>Efface le message d’erreur affiché.</summary>
    private void ClearError()
    {
        _refusal = null;
        _localMessage = null;
        ApplyErrorText();
    }

    /// <summary>Applique le texte d’erreur depuis le refus ou le message local.</summary>
    private void ApplyErrorText()
    {
        // A server refusal takes precedence over a local message. Both are resolved again on every
        // call, so ErrorMessage follows the current language.
        if (_refusal is { } exception)
        {
            ErrorMessage = WorkOrderText.ResolveError(_localization, exception);
            return;
        }

        if (_localMessage is not { } message)
        {
            ErrorMessage = null;
            return;
        }

        if (!message.FromErrors)
        {
            ErrorMessage = _localization.GetString(message.Key);
            return;
        }

        ErrorMessage = message.Argument is null
            ? _localization.GetErrorMessage(message.Key)
            : _localization.GetFormattedErrorMessage(message.Key, message.Argument);
    }

    /// <summary>Ferme les propositions et relit les libellés après un changement de langue.</summary>
    /// <param name="message">Message de changement de langue.</param>
    public void Receive(LanguageChangedMessage message)
    {
        // Existing options, timeline steps and tooth proposals are relabelled in place instead of
        // being rebuilt from the detail. This keeps the choices already made in the placement
        // prompt.
        CloseSuggestions();
        PrimaryAction?.ApplyLabels(_localization);
        CancelAction?.ApplyLabels(_localization);
        foreach (WorkOrderTransitionOption option in SecondaryActions)
        {
            option.ApplyLabels(_localization);
        }

        foreach (WorkOrderTimelineStep step in Timeline)
        {
            step.ApplyLabels(_localization);
        }

        foreach (WorkOrderToothProposal tooth in PlacementTeeth)
        {
            tooth.ApplyLabels(_localization);
        }

        ApplyTexts();
    }

    /// <summary>Donne le rang d’un état dans le cycle de vie du bon.</summary>
    /// <param name="status">État à classer.</param>
    /// <returns>Rang croissant, <see cref="int.MaxValue"/> pour un état hors cycle.</returns>
    private static int CycleRank(WorkOrderStatus status)
    {
        // Any status outside the listed cycle ranks int.MaxValue. Such targets sort after every
        // cycle step. When the current status itself is outside the cycle, no target ranks above
        // it, so BuildActions falls back to the lowest-ranked target.
        return status switch
        {
            WorkOrderStatus.Draft => 0,
            WorkOrderStatus.Sent => 1,
            WorkOrderStatus.Received => 2,
            WorkOrderStatus.TryIn => 3,
            WorkOrderStatus.Placed => 4,
            _ => int.MaxValue,
        };
    }

    /// <summary>Retourne la première dent invalide de la liste séparée par des virgules.</summary>
    /// <param name="teeth">Liste de dents saisie.</param>
    /// <returns>Texte de la dent invalide, nul si la liste est valide ou vide.</returns>
    private static string? FindInvalidTooth(string? teeth)
    {
        string? text = teeth?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Empty pieces are removed, so "11,,21" or a trailing comma is accepted. Surrounding
        // spaces are trimmed from each piece.
        foreach (string piece in text.Split(
            TeethSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // NumberStyles.None refuses signs, inner spaces and separators. For example, "+11" or
            // "1 1" is returned as invalid even before the FDI check.
            if (!(int.TryParse(
                    piece,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int number)
                && FdiToothNumber.IsValid(number)))
            {
                return piece;
            }
        }

        return null;
    }

    /// <summary>Lit le coût en centimes, un coût vide valant zéro.</summary>
    /// <param name="text">Texte saisi.</param>
    /// <param name="costCts">Coût décodé ou remis à zéro.</param>
    /// <returns><see langword="true"/> si la saisie est valide.</returns>
    private bool TryReadCost(string? text, out long costCts)
    {
        // An empty or blank cost means zero and is valid. A text that cannot be parsed shows the
        // format hint. A negative amount shows its own error. Zero is accepted here, unlike in
        // settlement.
        costCts = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!WorkOrderText.TryParseAmountCts(text, out costCts))
        {
            ApplyLocalMessage(CostHintKey, false, null);
            return false;
        }

        if (costCts < 0)
        {
            ApplyLocalMessage(CostNegativeKey, true, null);
            return false;
        }

        return true;
    }

    /// <summary>Déplace le surlignement de la liste de propositions.</summary>
    /// <param name="offset">Déplacement, +1 pour la suivante et -1 pour la précédente.</param>
    private void MoveSuggestion(int offset)
    {
        if (!IsSuggestionsOpen || PatientSuggestions.Count == 0)
        {
            return;
        }

        // A highlighted item that is no longer in the list counts as index -1. With six items and
        // nothing highlighted, +1 gives index 0 and -1 wraps to index 5.
        int index = (HighlightedSuggestion is {} highlighted
            ? PatientSuggestions.IndexOf(highlighted)
            : -1) + offset;
        // Moving past either end wraps around to the other end.
        if (index < 0)
        {
            index = PatientSuggestions.Count - 1;
        }
        else if (index >= PatientSuggestions.Count)
        {
            index = 0;
        }

        HighlightedSuggestion = PatientSuggestions[index];
    }

    /// <summary>
    /// Construit une proposition à partir d’un patient retrouvé par la recherche.
    /// </summary>
    /// <param name="patient">Patient retrouvé.</param>
    /// <returns>Proposition correspondante.</returns>
    private static WorkOrderPatientSuggestion ToSuggestion(PatientListItemDto patient)
    {
        return new WorkOrderPatientSuggestion(
            patient.Id,
            WorkOrderText.FormatPatientName(patient.LastName, patient.FirstName),
            patient.Phone,
            patient.Barcode);
    }

    /// <summary>Retourne le texte saisi, vide devenant une valeur absente.</summary>
    /// <param name="value">Texte saisi.</param>
    /// <returns>Texte saisi ou <see langword="null"/>.</returns>
    private static string? OrNull(string value)
    {
        // Blank optional texts are sent as null, and other texts are sent trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>Journalise le refus d’une opération du serveur.</summary>
    /// <param name="statusCode">Code HTTP du refus.</param>
    /// <param name="errorCode">Code d’erreur applicatif.</param>
    [LoggerMessage(
        EventId = 4910,
        Level = LogLevel.Warning,
        Message = "Fiche bon de travail refusée : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    /// <summary>Journalise l’enregistrement d’un bon.</summary>
    /// <param name="workOrderId">Identifiant du bon.</param>
    /// <param name="number">Numéro du bon.</param>
    [LoggerMessage(
        EventId = 4911,
        Level = LogLevel.Information,
        Message = "Bon de travail {WorkOrderId} enregistré ({Number})")]
    private partial void LogWorkOrderSaved(int workOrderId, string number);

    /// <summary>Journalise un changement d’état du bon.</summary>
    /// <param name="workOrderId">Identifiant du bon.</param>
    /// <param name="targetStatus">État atteint.</param>
    [LoggerMessage(
        EventId = 4912,
        Level = LogLevel.Information,
        Message = "Bon de travail {WorkOrderId} passé à {TargetStatus}")]
    private partial void LogTransitionApplied(int workOrderId, WorkOrderStatus targetStatus);

    /// <summary>Journalise le règlement du laboratoire.</summary>
    /// <param name="workOrderId">Identifiant du bon.</param>
    /// <param name="amountCts">Montant réglé, en centimes.</param>
    [LoggerMessage(
        EventId = 4913,
        Level = LogLevel.Information,
        Message = "Laboratoire réglé sur le bon {WorkOrderId} : {AmountCts} centimes")]
    private partial void LogSettlementRecorded(int workOrderId, long amountCts);

    /// <summary>Journalise l’état mis à une dent depuis la fiche du bon.</summary>
    /// <param name="patientId">Identifiant du patient.</param>
    /// <param name="toothNumber">Numéro FDI de la dent.</param>
    [LoggerMessage(
        EventId = 4914,
        Level = LogLevel.Information,
        Message = "Odontogramme mis à jour depuis la pose : patient {PatientId}, dent {ToothNumber}")]
    private partial void LogToothStateApplied(int patientId, int toothNumber);

    /// <summary>Journalise la suppression définitive du brouillon.</summary>
    /// <param name="workOrderId">Identifiant du bon.</param>
    [LoggerMessage(
        EventId = 4915,
        Level = LogLevel.Information,
        Message = "Bon de travail {WorkOrderId} supprimé au brouillon")]
    private partial void LogWorkOrderDeleted(int workOrderId);

    /// <summary>Journalise l’échec du chargement des propositions.</summary>
    /// <param name="statusCode">Code HTTP du refus.</param>
    /// <param name="errorCode">Code d’erreur applicatif.</param>
    [LoggerMessage(
        EventId = 4916,
        Level = LogLevel.Debug,
        Message = "Propositions de patients indisponibles : {StatusCode} {ErrorCode}")]
    private partial void LogSuggestionsFailed(int statusCode, string? errorCode);
}
