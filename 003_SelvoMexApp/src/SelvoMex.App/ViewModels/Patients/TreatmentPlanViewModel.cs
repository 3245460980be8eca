/*
 * Runs a patient's treatment-plan tab. It fetches the patient's plans and the dental act catalog
 * through the patients API and turns those DTOs into summary, session and item rows for display.
 * Each mutating command goes through RunAsync and then ReloadAsync, which refetches the whole plan
 * list and reselects the affected plan by id. That selection rebuilds the detail view (sessions,
 * items, total, session choices, item form) from cached data. Acceptance, abandon and delete each
 * take two steps: a Request command stores state and opens a dialog, and a Confirm command
 * consumes it. Quote generation works only after AttachBilling, and each plan's last quote number
 * and version are kept in memory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;

namespace SelvoMex.App.ViewModels.Patients;

/// <summary>
/// Onglet Plan de traitement: liste et detail des plans du patient, creation, acceptation avec
/// consentement, abandon, suppression, lignes prevues (actes du catalogue, dent optionnelle),
/// seances, recalcul du total, completion suggeree lorsque tous les soins sont termines et
/// generation du devis du plan.
/// </summary>
public partial class TreatmentPlanViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>, IRecipient<ConsultationSavedMessage>
{
    /// <summary>1 dinar = 100 centimes.</summary>
    private static readonly decimal CentimesPerDinar = 100m;

    /// <summary>
    /// Localization key for the placeholder shown wherever a value is absent (user, session label,
    /// appointment, session link).
    /// </summary>
    private const string NoValueKey = "Common_NoValue";
    /// <summary>
    /// Set as ErrorKey when SaveItemAsync rejects input before calling the API; OnErrorKeyUpdated
    /// turns the key into ErrorText.
    /// </summary>
    private const string ToothNumberInvalidKey = "ERR_M01_05";
    private const string FeeNegativeKey = "ERR_M01_11";
    /// <summary>
    /// Never assigned to ErrorKey; it only supplies the quote tooltip text that explains why a
    /// selected plan with no items cannot be quoted.
    /// </summary>
    private const string EmptyTreatmentPlanKey = "ERR_M05_07";

    private readonly IPatientsApiClient _patients;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<TreatmentPlanViewModel> _logger;
    /// <summary>
    /// Maps plan id to the number and version of the last quote generated by this instance. It
    /// starts empty and is never loaded from the server. It drives LastQuoteText and the wording of
    /// the quote confirmation.
    /// </summary>
    private readonly Dictionary<int, (string Number, int Version)> _generatedQuotes = new();

    /// <summary>
    /// Records which destructive action the shared confirmation dialog will run. None makes
    /// ConfirmPendingActionAsync do nothing.
    /// </summary>
    private enum PendingPlanAction
    {
        None,
        Abandon,
        Delete
    }

    /// <summary>
    /// Full DTOs from the last successful GetTreatmentPlansAsync. Summaries and plan detail are
    /// both built from this cache, so selecting another plan needs no API call.
    /// </summary>
    private IReadOnlyList<TreatmentPlanDto> _plans = Array.Empty<TreatmentPlanDto>();
    /// <summary>
    /// Fetched only while empty. An empty catalog from the server is therefore fetched again on
    /// every reload.
    /// </summary>
    private IReadOnlyList<DentalActDto> _catalog = Array.Empty<DentalActDto>();
    /// <summary>
    /// Null until AttachBilling is called; while null, CanGenerateQuote is false and
    /// ConfirmGenerateQuoteAsync returns at once.
    /// </summary>
    private IBillingApiClient? _billing;
    private PrintPreviewViewModel? _printPreview;
    private PendingPlanAction _pendingAction = PendingPlanAction.None;
    /// <summary>
    /// Set when the consent dialog opens and sent as-is on confirmation. The recorded consent time
    /// is therefore when the dialog was shown, not when the user confirmed.
    /// </summary>
    private DateTime _consentAtUtc;
    /// <summary>
    /// Null means SaveItemAsync adds a new item. A value set by EditItem means SaveItemAsync
    /// updates that item.
    /// </summary>
    private int? _editingItemId;
    /// <summary>
    /// Set together with _isLoaded, and only after a successful fetch. LoadAsync uses the pair to
    /// skip refetching the patient already shown.
    /// </summary>
    private int _loadedPatientId;
    /// <summary>
    /// Never reset to false. It also gates the ConsultationSaved refresh and the plan count in
    /// TabText.
    /// </summary>
    private bool _isLoaded;

    [ObservableProperty] private int patientId;
    [ObservableProperty] private string tabText = string.Empty;
    [ObservableProperty] private ObservableCollection<TreatmentPlanSummary> plans = new();
    [ObservableProperty] private bool hasPlans;

    /// <summary>
    /// Changing this runs OnSelectedPlanChanged, which rebuilds the detail. It also re-evaluates
    /// every status-dependent flag and command listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPlan), nameof(CanAcceptPlan),
        nameof(CanAbandonPlan), nameof(CanDeletePlan), nameof(CanMarkCompleted),
        nameof(CanEditPlanContent), nameof(CanSaveItem), nameof(CanConfirmAccept),
        nameof(CanGenerateQuote))]
    [NotifyCanExecuteChangedFor(nameof(RequestAcceptCommand), nameof(RequestAbandonCommand),
        nameof(RequestDeleteCommand), nameof(MarkCompletedCommand), nameof(AddSessionCommand),
        nameof(SaveItemCommand), nameof(ConfirmAcceptCommand), nameof(GenerateQuoteCommand),
        nameof(ConfirmGenerateQuoteCommand))]
    private TreatmentPlanSummary? selectedPlan;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreatePlan))]
    [NotifyCanExecuteChangedFor(nameof(NewPlanCommand))]
    private string newPlanLabel = string.Empty;

    [ObservableProperty] private ObservableCollection<TreatmentPlanItemRow> items = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGenerateQuote))]
    [NotifyCanExecuteChangedFor(nameof(GenerateQuoteCommand),
        nameof(ConfirmGenerateQuoteCommand))]
    private bool hasItems;

    /// <summary>
    /// Row that EditItem copies into the form.
    /// </summary>
    [ObservableProperty] private TreatmentPlanItemRow? selectedItemRow;
    [ObservableProperty] private ObservableCollection<TreatmentSessionRow> sessions = new();
    [ObservableProperty] private bool hasSessions;

    [ObservableProperty] private string totalText = string.Empty;

    // Formulaire de ligne prevue (ajout ou edition).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveItem))]
    [NotifyCanExecuteChangedFor(nameof(SaveItemCommand))]
    private DentalActOption? selectedActOption;

    /// <summary>
    /// Free text, validated only on save. Empty means the item has no tooth.
    /// </summary>
    [ObservableProperty] private string itemToothText = string.Empty;
    /// <summary>
    /// Fee in dinars. Selecting an act overwrites it with the catalog price, and SaveItemAsync
    /// converts it to centimes.
    /// </summary>
    [ObservableProperty] private decimal itemFeeDa;
    /// <summary>
    /// The placeholder entry with id 0 means no session, and SaveItemAsync sends it as null.
    /// </summary>
    [ObservableProperty] private TreatmentSessionRow? selectedItemSession;
    [ObservableProperty] private bool isItemEditing;

    // Ajout de seance.
    [ObservableProperty] private string newSessionLabel = string.Empty;

    // Dialogue d'acceptation (consentement obligatoire).
    [ObservableProperty] private bool isConsentDialogOpen;
    [ObservableProperty] private string consentPlanLabelText = string.Empty;
    [ObservableProperty] private string consentDateText = string.Empty;
    [ObservableProperty] private string consentUserText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmAccept))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAcceptCommand))]
    private bool isConsentGiven;

    // Confirmation abandon / suppression.
    [ObservableProperty] private bool isConfirmationOpen;
    [ObservableProperty] private string confirmationTitleText = string.Empty;
    [ObservableProperty] private string confirmationMessageText = string.Empty;
    [ObservableProperty] private string confirmationActionText = string.Empty;
    [ObservableProperty] private string generateQuoteTooltipText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasKnownQuote))]
    private string lastQuoteText = string.Empty;

    // Confirmation de generation de devis.
    [ObservableProperty] private bool isQuoteConfirmationOpen;
    [ObservableProperty] private string quoteConfirmationText = string.Empty;

    [ObservableProperty] private string? errorText;

    public TreatmentPlanViewModel(
        IPatientsApiClient patients,
        IPatientNavigationService navigation,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<TreatmentPlanViewModel> logger)
    {
        _patients = patients;
        _navigation = navigation;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;
        // These two collections are cleared and refilled in place, unlike Plans, Items and
        // Sessions, which are replaced. Bindings to them therefore keep one instance for the view
        // model's lifetime.
        ActOptions = new ObservableCollection<DentalActOption>();
        SessionOptions = new ObservableCollection<TreatmentSessionRow>();
        // Before any load, _isLoaded is false, so the tab shows its bare title without a count.
        UpdateTabText();
        // Registers for both message types, handled by the two Receive methods.
        messenger.Register<LanguageChangedMessage>(this);
        messenger.Register<ConsultationSavedMessage>(this);
    }

    public ObservableCollection<DentalActOption> ActOptions { get; }

    public ObservableCollection<TreatmentSessionRow> SessionOptions { get; }

    public bool HasKnownQuote => LastQuoteText.Length > 0;

    public bool HasSelectedPlan => SelectedPlan is not null;

    /// <summary>
    /// Only a Draft plan can be accepted, and only a Draft can be deleted (CanDeletePlan).
    /// </summary>
    public bool CanAcceptPlan => SelectedPlan?.Status == TreatmentPlanStatus.Draft;

    public bool CanAbandonPlan =>
        SelectedPlan?.Status is TreatmentPlanStatus.Draft or TreatmentPlanStatus.Accepted
        or TreatmentPlanStatus.InProgress;

    public bool CanDeletePlan => SelectedPlan?.Status == TreatmentPlanStatus.Draft;

    /// <summary>
    /// Comes from the server-computed flag on the summary, not from a local check of item statuses.
    /// </summary>
    public bool CanMarkCompleted => SelectedPlan?.IsCompletionSuggested == true;

    /// <summary>
    /// False when no plan is selected. Otherwise it is true for every status except Abandoned and
    /// Completed.
    /// </summary>
    public bool CanEditPlanContent =>
        SelectedPlan is { Status: not TreatmentPlanStatus.Abandoned
            and not TreatmentPlanStatus.Completed };

    public bool CanCreatePlan => !string.IsNullOrWhiteSpace(NewPlanLabel);

    public bool CanSaveItem => CanEditPlanContent && SelectedActOption is not null;

    public bool CanConfirmAccept => IsConsentGiven && SelectedPlan is not null;

    /// <summary>
    /// All three conditions are needed: billing attached, a plan selected, and at least one item in
    /// it.
    /// </summary>
    public bool CanGenerateQuote => _billing is not null && SelectedPlan is not null && HasItems;

    /// <summary>
    /// Optional wiring that enables quotes and the print preview after emission. It refreshes the
    /// flag, the command and the quote texts because the billing client can arrive after plans are
    /// already shown.
    /// </summary>
    public void AttachBilling(IBillingApiClient billing, PrintPreviewViewModel printPreview)
    {
        _billing = billing;
        _printPreview = printPreview;
        OnPropertyChanged(nameof(CanGenerateQuote));
        GenerateQuoteCommand.NotifyCanExecuteChanged();
        UpdateQuoteTexts();
    }

    /// <summary>
    /// Maps the current ErrorKey to a localized message, or clears ErrorText when the key is null.
    /// </summary>
    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>
    /// Re-localizes without an API call. Act options get labels in the new language, and ApplyPlans
    /// rebuilds every row from cached DTOs while keeping the selected plan. Re-running
    /// OnErrorKeyUpdated translates any error already on screen.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        BuildActOptions();
        ApplyPlans(SelectedPlan?.Id);
        UpdateTabText();
        OnErrorKeyUpdated();
    }

    public void Receive(ConsultationSavedMessage message)
    {
        // Un soin termine en consultation peut suggerer la completion du plan.
        if (_isLoaded && message.PatientId == PatientId)
        {
            // Refetches while keeping the selection, so a server-side completion suggestion can
            // enable MarkCompleted. Other patients' consultations are ignored.
            RefreshCommand.Execute(null);
        }
    }

    partial void OnSelectedPlanChanged(TreatmentPlanSummary? value) => ApplyPlanDetail(value?.Id);

    /// <summary>
    /// Prefills the fee with the chosen act's catalog price. Clearing the selection leaves the fee
    /// unchanged.
    /// </summary>
    partial void OnSelectedActOptionChanged(DentalActOption? value)
    {
        if (value is not null)
        {
            ItemFeeDa = value.PriceDa;
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // A missing navigation patient becomes 0, which the guard treats as nothing to load.
        var current = _navigation.CurrentPatientId ?? 0;
        // When the same patient is already loaded, nothing is refetched; RefreshAsync forces a
        // reload instead.
        if (current <= 0 || (_isLoaded && _loadedPatientId == current))
        {
            return;
        }

        PatientId = current;
        // Null selection makes ApplyPlans pick the first plan.
        await ReloadAsync(null);
    }

    [RelayCommand]
    private async Task RefreshAsync() => await ReloadAsync(SelectedPlan?.Id);

    [RelayCommand(CanExecute = nameof(CanCreatePlan))]
    private async Task NewPlanAsync()
    {
        // RunAsync returns only a bool, so the created plan is captured from inside the lambda.
        TreatmentPlanDto? created = null;
        var ok = await RunAsync(async () =>
        {
            var plan = await _patients.CreateTreatmentPlanAsync(
                PatientId, new CreateTreatmentPlanRequest(NewPlanLabel.Trim()));
            created = plan;
        });
        if (ok && created is not null)
        {
            LogPlanCreated(created.Id, PatientId);
            NewPlanLabel = string.Empty;
            // Reloading with the new id selects the new plan, and the empty label disables NewPlan
            // again.
            await ReloadAsync(created.Id);
        }
    }

    [RelayCommand]
    private void EditItem()
    {
        var row = SelectedItemRow;
        // Items of Abandoned or Completed plans cannot be loaded into the form.
        if (row is null || !CanEditPlanContent)
        {
            return;
        }

        _editingItemId = row.Id;
        IsItemEditing = true;
        // An act that is no longer in the catalog leaves this null, which keeps SaveItem disabled.
        SelectedActOption = ActOptions.FirstOrDefault(option => option.Id == row.DentalActId);
        ItemToothText = row.ToothNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Must come after SelectedActOption. The act change first prefills the catalog price, and
        // this line then restores the item's own planned fee.
        ItemFeeDa = row.PlannedFeeDa;
        // An item without a session gives GetValueOrDefault 0, which matches the placeholder
        // option with id 0.
        SelectedItemSession = SessionOptions.FirstOrDefault(s => s.Id == row.TreatmentSessionId.GetValueOrDefault())
            ?? SessionOptions.FirstOrDefault();
    }

    [RelayCommand]
    private void CancelItemEdit() => ResetItemForm();

    [RelayCommand(CanExecute = nameof(CanSaveItem))]
    private async Task SaveItemAsync()
    {
        // CanExecute can be stale by the time the command runs, so plan and act are checked again.
        if (SelectedPlan is not { } plan || SelectedActOption is not { } act)
        {
            return;
        }

        // Checks the tooth before the fee, so only the tooth error shows when both are wrong.
        if (!IsToothInputValid(ItemToothText))
        {
            ErrorKey = ToothNumberInvalidKey;
            return;
        }

        if (ItemFeeDa < 0m)
        {
            ErrorKey = FeeNegativeKey;
            return;
        }

        // Example: tooth "" becomes null, 1500.50 DA becomes 150050 centimes, and the session
        // placeholder (id 0) becomes null.
        var request = new CreateTreatmentPlanItemRequest(
            act.Id,
            TryParseTooth(ItemToothText, out var tooth) ? tooth : null,
            ToCentimes(ItemFeeDa),
            SelectedItemSession is { Id: > 0 } s ? s.Id : null);

        // Copied before the await so the add-or-update choice and the log use the mode that was
        // active when saving started.
        var editingId = _editingItemId;
        var ok = await RunAsync(() => editingId is { } itemId
            ? _patients.UpdateTreatmentPlanItemAsync(plan.Id, itemId, request)
            : _patients.AddTreatmentPlanItemAsync(plan.Id, request));
        if (ok)
        {
            // A newly added item is logged with id 0, because the server's id for it is not read
            // here.
            LogItemSaved(plan.Id, editingId.GetValueOrDefault());
            // The reload resets the form through ApplyPlanDetail. If the save fails, the form
            // keeps its values so the user can correct them.
            await ReloadAsync(plan.Id);
        }
    }

    [RelayCommand]
    private async Task DeleteItemAsync(TreatmentPlanItemRow? row)
    {
        // No status check and no confirmation here; the item is deleted as soon as the command
        // runs with a row.
        if (row is null || SelectedPlan is not { } plan)
        {
            return;
        }

        var ok = await RunAsync(() => _patients.DeleteTreatmentPlanItemAsync(plan.Id, row.Id));
        if (ok)
        {
            LogItemDeleted(plan.Id, row.Id);
            await ReloadAsync(plan.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPlanContent))]
    private async Task AddSessionAsync()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        // A blank label is sent as null rather than an empty string.
        var label = string.IsNullOrWhiteSpace(NewSessionLabel) ? null : NewSessionLabel.Trim();
        var ok = await RunAsync(() => _patients.AddTreatmentSessionAsync(
            plan.Id, new CreateTreatmentSessionRequest(null, label)));
        if (ok)
        {
            LogSessionAdded(plan.Id);
            NewSessionLabel = string.Empty;
            await ReloadAsync(plan.Id);
        }
    }

    /// <summary>Ouvre le dialogue d'acceptation (consentement exige).</summary>
    [RelayCommand(CanExecute = nameof(CanAcceptPlan))]
    private void RequestAccept()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        // The consent timestamp comes from the injected clock, so tests can control the time
        // recorded for consent.
        _consentAtUtc = _clock.UtcNow;
        ConsentPlanLabelText = plan.Label;
        ConsentDateText = PatientTextFormatter.FormatUtcDate(_consentAtUtc);
        // Shows the placeholder when no user is signed in or the user has no full name.
        ConsentUserText = PatientTextFormatter.FormatOptional(
            _localization, _session.CurrentUser?.FullName, NoValueKey);
        // The checkbox is cleared each time the dialog opens, so consent must be given again for
        // every attempt.
        IsConsentGiven = false;
        ErrorKey = null;
        IsConsentDialogOpen = true;
    }

    [RelayCommand]
    private void CancelConsent()
    {
        IsConsentDialogOpen = false;
        IsConsentGiven = false;
        ErrorKey = null;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmAccept))]
    private async Task ConfirmAcceptAsync()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        // Sends the time captured in RequestAccept, not the current time.
        var consentAt = _consentAtUtc;
        var ok = await RunAsync(() => _patients.AcceptTreatmentPlanAsync(
            plan.Id, new AcceptTreatmentPlanRequest(consentAt)));
        if (ok)
        {
            LogPlanAccepted(plan.Id);
            // The dialog closes only on success. On an API error it stays open with ErrorText set
            // so the user can retry.
            IsConsentDialogOpen = false;
            IsConsentGiven = false;
            await ReloadAsync(plan.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAbandonPlan))]
    private void RequestAbandon()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        // The plan label is inserted into the confirmation message; the title and button text are
        // plain localized strings.
        OpenConfirmation(PendingPlanAction.Abandon, "Patients_Plan_AbandonTitle",
            "Patients_Plan_AbandonMessage", "Patients_Plan_AbandonConfirm", plan.Label);
    }

    [RelayCommand(CanExecute = nameof(CanDeletePlan))]
    private void RequestDelete()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        OpenConfirmation(PendingPlanAction.Delete, "Patients_Plan_DeleteTitle",
            "Patients_Plan_DeleteMessage", "Patients_Plan_DeleteConfirm", plan.Label);
    }

    [RelayCommand]
    private void CancelConfirmation()
    {
        // Clearing the pending action means a later confirm cannot run a cancelled abandon or
        // delete.
        _pendingAction = PendingPlanAction.None;
        IsConfirmationOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmPendingActionAsync()
    {
        if (SelectedPlan is not { } plan || _pendingAction == PendingPlanAction.None)
        {
            return;
        }

        // The action is read and cleared before any await, so a second confirm during the API call
        // finds None and does nothing.
        var action = _pendingAction;
        _pendingAction = PendingPlanAction.None;
        IsConfirmationOpen = false;

        if (action == PendingPlanAction.Abandon)
        {
            var ok = await RunAsync(() => _patients.AbandonTreatmentPlanAsync(plan.Id));
            if (ok)
            {
                LogPlanAbandoned(plan.Id);
                await ReloadAsync(plan.Id);
            }
        }
        else
        {
            // Any pending action other than Abandon is Delete, because None was rejected above.
            var ok = await RunAsync(() => _patients.DeleteTreatmentPlanAsync(plan.Id));
            if (ok)
            {
                LogPlanDeleted(plan.Id);
                // The deleted plan no longer exists, so the reload falls back to the first
                // remaining plan.
                await ReloadAsync(null);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanMarkCompleted))]
    private async Task MarkCompletedAsync()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        // Completion goes through the general update call, so the current label is sent back
        // unchanged with the Completed status.
        var ok = await RunAsync(() => _patients.UpdateTreatmentPlanAsync(plan.Id,
            new UpdateTreatmentPlanRequest(plan.Label, TreatmentPlanStatus.Completed)));
        if (ok)
        {
            LogPlanCompleted(plan.Id);
            await ReloadAsync(plan.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanGenerateQuote))]
    private void GenerateQuote()
    {
        if (SelectedPlan is not { } plan)
        {
            return;
        }

        ErrorKey = null;
        // If this instance already produced a quote for the plan, the message names its number,
        // its current version and the next version (version 2 gives "2" and "3"). Otherwise it
        // states the item count and the formatted total.
        QuoteConfirmationText = _generatedQuotes.TryGetValue(plan.Id, out var generated)
            ? _localization.GetFormattedString("Patients_Plan_QuoteConfirmVersion",
                generated.Number, generated.Version.ToString("N0", CultureInfo.CurrentCulture),
                (generated.Version + 1).ToString("N0", CultureInfo.CurrentCulture))
            : _localization.GetFormattedString("Patients_Plan_QuoteConfirmMessage",
                Items.Count.ToString("N0", CultureInfo.CurrentCulture), TotalText);
        IsQuoteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelQuoteConfirmation() => IsQuoteConfirmationOpen = false;

    /// <summary>
    /// Does not use RunAsync because it needs the returned document. Its error handling matches
    /// RunAsync.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGenerateQuote))]
    private async Task ConfirmGenerateQuoteAsync()
    {
        if (SelectedPlan is not { } plan || _billing is null)
        {
            return;
        }

        // The dialog closes before the call, so a failure appears only through ErrorText.
        IsQuoteConfirmationOpen = false;
        QuoteDocumentDto document;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            document = await _billing.GenerateQuoteAsync(plan.Id);
        }
        catch (Services.Api.ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // On failure nothing is recorded and no preview opens.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        LogQuoteGenerated(plan.Id, document.QuoteId, document.Version);
        // Replaces any earlier entry for the plan, so the tooltip and the next confirmation
        // reflect the newest version.
        _generatedQuotes[plan.Id] = (document.Number, document.Version);
        UpdateQuoteTexts();
        if (_printPreview is not null)
        {
            // Opens the preview only when a print preview was attached along with billing.
            await _printPreview.OpenForEmissionAsync(
                DocumentType.Quote, document.QuoteId, null, null);
        }
    }

    private async Task ReloadAsync(int? selectPlanId)
    {
        // Nothing is fetched until LoadAsync has set a positive patient id.
        if (PatientId <= 0)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;
            // The catalog is needed before plans are applied, because the item form chooses acts
            // from ActOptions.
            if (_catalog.Count == 0)
            {
                _catalog = await _patients.SearchDentalActsAsync(null);
                BuildActOptions();
            }

            _plans = await _patients.GetTreatmentPlansAsync(PatientId);
            // Loaded state is recorded only after the plan fetch succeeds, so a failed first load
            // lets LoadAsync try again.
            _loadedPatientId = PatientId;
            _isLoaded = true;
            ApplyPlans(selectPlanId);
            UpdateTabText();
        }
        catch (Services.Api.ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Wraps one API call. It clears any stale error first and returns true on success. On
    /// ApiException it sets ErrorKey, logs, and returns false so callers skip their reload.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task> operation)
    {
        try
        {
            IsBusy = true;
            ErrorKey = null;
            await operation();
            return true;
        }
        catch (Services.Api.ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyPlans(int? selectPlanId)
    {
        var summaries = _plans.Select(ToSummary).ToList();
        Plans = new ObservableCollection<TreatmentPlanSummary>(summaries);
        HasPlans = summaries.Count > 0;
        // Falls back to the first plan when the id is null or no longer in the list (for example,
        // after a delete). With no plans, the selection becomes null.
        var target = summaries.Find(plan => plan.Id == selectPlanId) ?? summaries.FirstOrDefault();
        SelectedPlan = target;
        // Rebuilds the detail explicitly because the generated setter skips OnSelectedPlanChanged
        // when the new summary equals the old one. When the handler does fire, the detail is built
        // twice from the same cached data.
        ApplyPlanDetail(target?.Id);
    }

    private void ApplyPlanDetail(int? planId)
    {
        // Looks up the plan in the cache, so a missing or null id gives empty detail.
        var detail = planId is { } id ? _plans.FirstOrDefault(p => p.Id == id) : null;

        // Session rows are built first because each item row takes its session text from them.
        var sessionRows = detail is null
            ? new List<TreatmentSessionRow>()
            : detail.Sessions.Select(ToSessionRow).ToList();
        Sessions = new ObservableCollection<TreatmentSessionRow>(sessionRows);
        HasSessions = sessionRows.Count > 0;

        var itemRows = detail is null
            ? new List<TreatmentPlanItemRow>()
            : detail.Items.Select(item => ToItemRow(item, sessionRows)).ToList();
        Items = new ObservableCollection<TreatmentPlanItemRow>(itemRows);
        HasItems = itemRows.Count > 0;

        // Formats 0 when no plan is selected, so the total never goes blank.
        TotalText = PatientTextFormatter.FormatAmountDa(
            _localization, detail?.TotalPlannedCts ?? 0L);
        BuildSessionOptions(sessionRows);
        // Any edit in progress is discarded whenever the selection changes or a reload runs.
        ResetItemForm();
        UpdateQuoteTexts();
    }

    private void UpdateQuoteTexts()
    {
        // The tooltip explains the empty-plan error only when a plan is selected but has no items.
        // In every other case it shows the normal hint.
        GenerateQuoteTooltipText = SelectedPlan is not null && !HasItems
            ? _localization.GetErrorMessage(EmptyTreatmentPlanKey)
            : _localization.GetString("Patients_Plan_GenerateQuoteTooltip");
        LastQuoteText = SelectedPlan is not null
            && _generatedQuotes.TryGetValue(SelectedPlan.Id, out var generated)
                ? _localization.GetFormattedString("Patients_Plan_QuoteLast",
                    generated.Number, generated.Version.ToString("N0",
                        CultureInfo.CurrentCulture))
                : string.Empty;
    }

    private void OpenConfirmation(
        PendingPlanAction action, string titleKey, string messageKey,
        string actionKey, string planLabel)
    {
        _pendingAction = action;
        ConfirmationTitleText = _localization.GetString(titleKey);
        ConfirmationMessageText = _localization.GetFormattedString(messageKey, planLabel);
        ConfirmationActionText = _localization.GetString(actionKey);
        IsConfirmationOpen = true;
    }

    /// <summary>
    /// Returns the form to add mode with nothing filled in.
    /// </summary>
    private void ResetItemForm()
    {
        _editingItemId = null;
        IsItemEditing = false;
        SelectedActOption = null;
        ItemToothText = string.Empty;
        // Must follow the act reset. A null act does not touch the fee, so the fee is cleared
        // here.
        ItemFeeDa = 0m;
        // Picks the "no session" placeholder, which BuildSessionOptions always puts first.
        SelectedItemSession = SessionOptions.FirstOrDefault();
    }

    /// <summary>
    /// Shows the plan count once loaded, for example "3" formatted in the current culture. Before
    /// loading it shows the title alone.
    /// </summary>
    private void UpdateTabText() => TabText = _isLoaded
        ? _localization.GetFormattedString("Patients_File_TabWithCount",
            _localization.GetString("Patients_Plan_Tab"),
            Plans.Count.ToString("N0", CultureInfo.CurrentCulture))
        : _localization.GetString("Patients_Plan_Tab");

    /// <summary>
    /// The status label key is built from the enum name, and the progress reads done items over
    /// total items.
    /// </summary>
    private TreatmentPlanSummary ToSummary(TreatmentPlanDto plan) => new(
        plan.Id,
        plan.Label,
        plan.Status,
        _localization.GetEnumLabel($"TreatmentPlanStatus_{plan.Status}"),
        PatientTextFormatter.FormatAmountDa(_localization, plan.TotalPlannedCts),
        _localization.GetFormattedString("Patients_Plan_Progress",
            plan.DoneItemCount.ToString("N0", CultureInfo.CurrentCulture),
            plan.ItemCount.ToString("N0", CultureInfo.CurrentCulture)),
        plan.IsCompletionSuggested);

    private TreatmentSessionRow ToSessionRow(TreatmentSessionDto session)
    {
        // One formatted sequence number is reused in the row and in both display variants.
        var number = session.SequenceNumber.ToString("N0", CultureInfo.CurrentCulture);
        return new TreatmentSessionRow(
            session.Id,
            session.SequenceNumber,
            number,
            PatientTextFormatter.FormatOptional(_localization, session.Label, NoValueKey),
            session.AppointmentId is { } appointment
                ? _localization.GetFormattedString("Patients_Plan_AppointmentRef",
                      appointment.ToString("N0", CultureInfo.CurrentCulture))
                : _localization.GetString(NoValueKey),
            session.IsDone,
            session.ItemCount.ToString("N0", CultureInfo.CurrentCulture),
            string.IsNullOrWhiteSpace(session.Label)
                ? _localization.GetFormattedString("Patients_Plan_SessionDisplay", number)
                : _localization.GetFormattedString("Patients_Plan_SessionDisplayWithLabel",
                    number, session.Label));
    }

    private TreatmentPlanItemRow ToItemRow(
        TreatmentPlanItemDto item, IReadOnlyList<TreatmentSessionRow> sessions)
    {
        // An item whose session id is not among this plan's sessions gets the placeholder text.
        var session = item.TreatmentSessionId is { } sessionId
            ? sessions.FirstOrDefault(s => s.Id == sessionId)
            : null;
        return new TreatmentPlanItemRow(
            item.Id,
            item.DentalActId,
            _localization.CurrentLanguage == Language.Ar
                ? item.DentalActLabelAr : item.DentalActLabelFr,
            item.ToothNumber,
            PatientTextFormatter.FormatToothNumber(_localization, item.ToothNumber),
            item.PlannedFeeCts / CentimesPerDinar,
            PatientTextFormatter.FormatAmountDa(_localization, item.PlannedFeeCts),
            item.TreatmentSessionId,
            session?.DisplayText ?? _localization.GetString(NoValueKey),
            item.IsDone);
    }

    private void BuildActOptions()
    {
        // The selected act is remembered by id because the option instances are recreated below.
        var selectedId = SelectedActOption?.Id;
        ActOptions.Clear();
        foreach (var act in _catalog)
        {
            ActOptions.Add(new DentalActOption(
                act.Id,
                act.Code,
                _localization.CurrentLanguage == Language.Ar ? act.LabelAr : act.LabelFr,
                act.PriceCts / CentimesPerDinar));
        }

        // Reselecting by id runs OnSelectedActOptionChanged, which resets ItemFeeDa to the catalog
        // price.
        SelectedActOption = selectedId is { } id
            ? ActOptions.FirstOrDefault(a => a.Id == id)
            : null;
    }

    private void BuildSessionOptions(IReadOnlyList<TreatmentSessionRow> sessions)
    {
        SessionOptions.Clear();
        // Placeholder option with id 0 and empty fields. SaveItemAsync maps id 0 to no session,
        // and item rows without a session match it.
        SessionOptions.Add(new TreatmentSessionRow(0, 0, string.Empty, string.Empty,
            string.Empty, false, string.Empty,
            _localization.GetString("Patients_Plan_NoSession")));
        foreach (var session in sessions)
        {
            SessionOptions.Add(session);
        }
    }

    /// <summary>
    /// An empty or whitespace entry is valid. Otherwise the text must parse as an invariant-culture
    /// integer that FdiToothNumber accepts.
    /// </summary>
    private static bool IsToothInputValid(string toothText)
    {
        // Dent optionnelle: vide est valide; sinon un numero FDI valide.
        var text = toothText.Trim();
        return text.Length == 0
               || (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                   && FdiToothNumber.IsValid(number));
    }

    /// <summary>
    /// Only parses the text; FDI validity is checked beforehand by IsToothInputValid. It returns
    /// false and null for empty input.
    /// </summary>
    private static bool TryParseTooth(string toothText, out int? toothNumber)
    {
        var text = toothText.Trim();
        if (text.Length > 0
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            toothNumber = number;
            return true;
        }

        toothNumber = null;
        return false;
    }

    /// <summary>
    /// Math.Round on decimal rounds midpoints to even: 12.345 DA gives 1234.5, which becomes 1234
    /// centimes, while 12.355 DA gives 1236.
    /// </summary>
    private static long ToCentimes(decimal amountDa) =>
        (long)Math.Round(amountDa * CentimesPerDinar);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Plan de traitement {TreatmentPlanId} cree pour le dossier {PatientId}")]
    private partial void LogPlanCreated(int treatmentPlanId, int patientId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Plan de traitement {TreatmentPlanId} accepte (consentement trace)")]
    private partial void LogPlanAccepted(int treatmentPlanId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Plan de traitement {TreatmentPlanId} abandonne")]
    private partial void LogPlanAbandoned(int treatmentPlanId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Plan de traitement {TreatmentPlanId} supprime (statut Draft)")]
    private partial void LogPlanDeleted(int treatmentPlanId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Plan de traitement {TreatmentPlanId} marque termine")]
    private partial void LogPlanCompleted(int treatmentPlanId);

    /// <summary>
    /// When a new item is added, the item id is logged as 0.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Soin prevu {TreatmentPlanItemId} enregistre sur le plan {TreatmentPlanId}")]
    private partial void LogItemSaved(int treatmentPlanId, int treatmentPlanItemId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Soin prevu {TreatmentPlanItemId} retire du plan {TreatmentPlanId}")]
    private partial void LogItemDeleted(int treatmentPlanId, int treatmentPlanItemId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Seance ajoutee au plan {TreatmentPlanId}")]
    private partial void LogSessionAdded(int treatmentPlanId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Devis {QuoteId} version {Version} genere pour le plan {TreatmentPlanId}")]
    private partial void LogQuoteGenerated(int treatmentPlanId, int quoteId, int version);

    /// <summary>
    /// Every failure caught in this class goes through this one message, with the HTTP status and
    /// the API error code.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API plans de traitement en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);
}
