/*
 * Backs the prescription editor screen. It loads a stored prescription or starts a new one for a
 * patient from the navigation request, keeps an editable list of line rows, and saves through the
 * prescriptions API client. Lines from medication search, free text, a newly created medication or
 * an applied template are first checked with the server for alerts; unconfirmed blocking allergy
 * alerts park the candidate rows until ConfirmAllergyAsync inserts them or DismissPendingAsync
 * drops them. Child view models report back through events wired in the constructor, and a
 * language message rebuilds the language-dependent texts. After the print preview, the
 * prescription is reread so IsPrinted, and with it CanEdit, follows the stored state.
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
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Patients;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;

using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Ordonnance multi-lignes ‚Äî √©dition compl√®te, alertes temps r√©el, v√©rami et langue d‚Äô√©mission.
/// </summary>
/// <remarks>
/// M04 ¬∑ Prescriptions (¬ß7.10.1 PrescriptionEditorViewModel) ¬∑ RG-M04-001, RG-M04-002, RG-M04-003, RG-M04-004, RG-M04-005,
/// RG-M04-016, RG-M04-020, RG-M04-028, RG-M04-029, RG-M04-030, P-M04-5.
/// </remarks>
public partial class PrescriptionEditorViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Module code passed to the session to get the access level behind CanWrite, and through it
    /// CanEdit, CanSave and CanSaveAsTemplate.
    /// </summary>
    private const string ModuleCode = "M04";
    /// <summary>
    /// These four constants are localization error keys. ValidateLocally returns the first two.
    /// ToAlertRow fills the last two as format templates for blocking and non-blocking alert rows.
    /// </summary>
    private const string NoLineKey = "ERR_M04_02";
    private const string DosageRequiredKey = "ERR_M04_03";
    private const string AllergyKey = "ERR_M04_10";
    private const string InteractionKey = "ERR_M04_08";

    /// <summary>
    /// Dur√©e d‚Äôaffichage du toast de confirmation, en secondes.
    /// Un second √©v√©nement ¬´ Sauvegard√© ¬ª pendant l‚Äôaffichage red√©marre cette dur√©e.
    /// </summary>
    internal const int ToastSeconds = 4;

    private readonly IPrescriptionsApiClient _prescriptions;
    private readonly IPatientsApiClient _patients;
    private readonly IPrescriptionNavigationService _navigation;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;
    private readonly ILogger<PrescriptionEditorViewModel> _logger;
    /// <summary>
    /// One timer serves every toast. ShowToast restarts it, and its tick hides the toast through
    /// DismissToast, which stops it again, so it acts as a one-shot countdown.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Signatures of the blocking allergy alerts the physician has confirmed, built by Signature.
    /// The set filters SelectUnconfirmed and marks alert rows as confirmed, and a non-empty set
    /// raises the confirmation flag sent on save. It is emptied when a check returns no blocking
    /// alert, when the lines are cleared, and by Reset.
    /// </summary>
    private readonly HashSet<string> _confirmedAllergies = new(StringComparer.Ordinal);

    /// <summary>
    /// Null until the prescription has been saved or loaded. It is set only through
    /// SetPrescriptionId, so IsSaved, PrintCommand and the print tooltip change together. A
    /// non-null value makes SaveAsync update rather than create.
    /// </summary>
    private int? _prescriptionId;
    private int? _consultationId;
    /// <summary>
    /// Weight sent with the dose calculator and on save. It comes from the stored prescription or
    /// from the last calculator result.
    /// </summary>
    private decimal? _patientWeightKg;
    /// <summary>
    /// Candidate rows held back by an unconfirmed allergy. They are not in Lines until
    /// ConfirmAllergyAsync adds them.
    /// </summary>
    private IReadOnlyList<PrescriptionLineRow> _pendingLines = [];
    /// <summary>
    /// Signatures of the blocking alerts still waiting for confirmation. ConfirmAllergyAsync moves
    /// them into _confirmedAllergies.
    /// </summary>
    private IReadOnlyList<string> _pendingAllergySignatures = [];
    /// <summary>
    /// Blocking alerts from the last ApplyAlerts. ApplyWarnings shows them again after a save,
    /// because the save result only carries warnings.
    /// </summary>
    private IReadOnlyList<PrescriptionAlertDto> _displayedBlocking = [];
    /// <summary>
    /// Raised while code clears SelectedTemplate, so OnSelectedTemplateChanged does not take the
    /// reset for a user choice. Both writers lower it in a finally block.
    /// </summary>
    private bool _isResettingTemplateSelection;

    /// <summary>Cr√©e le ViewModel d‚Äô√©dition d‚Äôordonnance.</summary>
    public PrescriptionEditorViewModel(
        IPrescriptionsApiClient prescriptions,
        IPatientsApiClient patients,
        IPrescriptionNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        MedicationSearchViewModel search,
        DoseCalculatorViewModel doseCalculator,
        PosologyKeypadViewModel posologyKeypad,
        MedicationDialogViewModel medicationDialog,
        PrescriptionTemplateDialogViewModel templateDialog,
        PrintPreviewViewModel printPreview,
        IMessenger messenger,
        ILogger<PrescriptionEditorViewModel> logger)
    {
        // The seven checks cover the child view models and the messenger, whose events and
        // registration are used just below.
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(doseCalculator);
        ArgumentNullException.ThrowIfNull(posologyKeypad);
        ArgumentNullException.ThrowIfNull(medicationDialog);
        ArgumentNullException.ThrowIfNull(templateDialog);
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(messenger);

        _prescriptions = prescriptions;
        _patients = patients;
        _navigation = navigation;
        _session = session;
        _localization = localization;
        _logger = logger;

        Search = search;
        DoseCalculator = doseCalculator;
        PosologyKeypad = posologyKeypad;
        MedicationDialog = medicationDialog;
        TemplateDialog = templateDialog;
        PrintPreview = printPreview;

        // Search picks and newly created medications go through TryAddLinesAsync. A custom name
        // opens the medication dialog. The calculator and keypad results write into SelectedLine.
        // A saved template shows a toast and reloads the template list.
        Search.MedicationChosen += OnMedicationChosen;
        Search.FreeTextRequested += OnFreeTextRequested;
        Search.CustomMedicationRequested += OnCustomMedicationRequested;
        DoseCalculator.PosologyInserted += OnPosologyInserted;
        PosologyKeypad.PosologyComposed += OnPosologyComposed;
        MedicationDialog.MedicationSaved += OnMedicationCreated;
        TemplateDialog.TemplateSaved += OnTemplateSaved;

        // The interval equals ToastSeconds; nothing starts the timer until ShowToast.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
        _toastTimer.Tick += OnToastTick;

        // No emission language is chosen yet at this point, so BuildLanguageOptions starts from
        // the interface language and fills the dosage presets for it.
        BuildLanguageOptions();
        ApplyPrintTooltip();
        // Every add, remove or clear of Lines recomputes IsEmpty and HasFreeTextLine and
        // re-evaluates SaveCommand.
        Lines.CollectionChanged += (_, _) => OnLinesChanged();
        messenger.Register<LanguageChangedMessage>(this);
    }

    /// <summary>Lignes de l‚Äôordonnance, dans l‚Äôordre d‚Äôamont en aval (RG-045).</summary>
    public ObservableCollection<PrescriptionLineRow> Lines { get; } = [];

    /// <summary>Praticiens actifs autoris√©s √† prescrire (RG-M04-001).</summary>
    public ObservableCollection<PractitionerDto> Practitioners { get; } = [];

    /// <summary>Mod√®les d‚Äôordonnance disponibles pour ce cabinet (RG-M04-020).</summary>
    public ObservableCollection<PrescriptionTemplateListItemDto> Templates { get; } = [];

    /// <summary>Langues d‚Äô√©mission offertes ; fran√ßais par d√©faut, suit la langue courante (RG-M04-029, A24).</summary>
    public ObservableCollection<PrescriptionLanguageOption> Languages { get; } = [];

    /// <summary>Alertes de la r√©gion basse ‚Äî bloquantes et informatives (RG-M04-016, RG-M04-029).</summary>
    public ObservableCollection<PrescriptionAlertRow> Alerts { get; } = [];

    /// <summary>Accessoire du champ Posologie : pr√©r√©glages pour la langue d‚Äô√©mission courante.</summary>
    public ObservableCollection<string> DosagePresets { get; } = [];

    /// <summary>Accessoire de dur√©e : pr√©r√©glages courants valid√©s par le m√©decin (RG-M04-027).</summary>
    public ObservableCollection<string> DurationPresets { get; } = ["1", "3", "5", "7", "10", "14", "21", "30"];

    /// <summary>Recherche des m√©dicaments du v√©rami (RG-M04-002 √† RG-M04-004).</summary>
    public MedicationSearchViewModel Search { get; }

    /// <summary>Calcul de posologie par kg embarqu√© sur ligne (RG-M04-015).</summary>
    public DoseCalculatorViewModel DoseCalculator { get; }

    /// <summary>Pav√© de posologie structur√© (RG-M04-026).</summary>
    public PosologyKeypadViewModel PosologyKeypad { get; }

    /// <summary>Dialogue de cr√©ation rapide d‚Äôun m√©dicament hors-v√©rami (RG-M04-004).</summary>
    public MedicationDialogViewModel MedicationDialog { get; }

    /// <summary>Dialogue ¬´ Enregistrer comme mod√®le ¬ª (RG-M04-020).</summary>
    public PrescriptionTemplateDialogViewModel TemplateDialog { get; }

    /// <summary>Aper√ßu avant impression, partag√© avec l‚Äô√©cran Documents (RG-M04-005, RG-M08-004).</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Indique si la session autorise l‚Äô√©dition d‚Äôordonnances (RG-060, PM-005).</summary>
    public bool CanWrite => _session.GetAccessLevel(ModuleCode) == AccessLevel.Write;

    /// <summary>Indique si l‚Äô√©diteur est modifiable (droit d‚Äô√©criture et ordonnance non imprim√©e, RG-M04-005).</summary>
    public bool CanEdit => CanWrite && !IsPrinted;

    /// <summary>Nom du patient affich√© en en-t√™te.</summary>
    [ObservableProperty]
    private string _patientText = string.Empty;

    /// <summary>Identifiant du dossier patient charg√©.</summary>
    [ObservableProperty]
    private int _patientId;

    /// <summary>R√©f√©rence imprim√©e ¬´ ORD-AAAA-NNNNNN ¬ª, ou un indice tant que l‚Äôordonnance n‚Äôest pas enregistr√©e.</summary>
    [ObservableProperty]
    private string _numberText = string.Empty;

    /// <summary>Poids amont du patient, gris√©, non √©ditable (RG-M04-001).</summary>
    [ObservableProperty]
    private string _weightText = string.Empty;

    /// <summary>Praticien prescripteur s√©lectionn√© (RG-M04-001).</summary>
    /// <remarks>Notifie <see cref="SaveCommand"/> : sa règle d’activation lit cette propriété (RG-M04-001, RG-M04-005).</remarks>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private PractitionerDto? _selectedPractitioner;

    /// <summary>Langue d‚Äô√©mission, impression et gabarit (RG-M04-029).</summary>
    [ObservableProperty]
    private PrescriptionLanguageOption? _selectedLanguage;

    /// <summary>Mod√®le propos√© √† l‚Äôapplication (RG-M04-020).</summary>
    [ObservableProperty]
    private PrescriptionTemplateListItemDto? _selectedTemplate;

    /// <summary>Ligne active, support pour la supprimer ou alimenter le calculatrice.</summary>
    /// <remarks>Notifie <see cref="RemoveLineCommand"/> et <see cref="OpenDoseCalculatorCommand"/> : leurs règles
    /// d’activation lisent cette propriété.</remarks>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDoseCalculatorCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private PrescriptionLineRow? _selectedLine;

    /// <summary>Remarques de pied d‚Äôordonnance, libres (RG-M04-028).</summary>
    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>Vrai lorsque l’ordonnance a été imprimée (RG-M04-005) ; <see cref="CanEdit"/> s’en déduit.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveAsTemplateCommand))]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPosologyKeypadCommand))]
    private bool _isPrinted;

    /// <summary>Vrai lorsque l’ordonnance ne compte aucune ligne.</summary>
    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>Vrai lorsqu’au moins une ligne est du texte libre (RG-M04-003).</summary>
    [ObservableProperty]
    private bool _hasFreeTextLine;

    /// <summary>Vrai lorsqu’une allergie bloquante attend la confirmation du médecin (RG-M04-016).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlerts))]
    private bool _hasPendingAllergy;

    /// <summary>Vrai lorsque des alertes sont affich√©es.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlerts))]
    private bool _hasAlertRows;

    /// <summary>Vrai lorsque la r√©gion basse a quelque chose √Ý afficher.</summary>
    public bool HasAlerts => HasAlertRows || HasPendingAllergy;

    /// <summary>Traduit la clé d’erreur courante dans la langue de l’interface.</summary>
    protected override void OnErrorKeyUpdated() =>
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>Message d‚Äôerreur affich√© dans le bandeau de l‚Äô√©cran.</summary>
    [ObservableProperty]
    private string? _errorText;

    /// <summary>Vrai lorsque le toast de confirmation est visible (RG-M04-024).</summary>
    [ObservableProperty]
    private bool _isToastVisible;

    /// <summary>Texte du toast ; typiquement ¬´ Sauvegard√© ¬ª ou ¬´ Mod√®le enregistr√© ¬ª (RG-M04-020, RG-M04-024).</summary>
    [ObservableProperty]
    private string _toastText = string.Empty;

    /// <summary>Infobulle du bouton Imprimer, selon que l’ordonnance est enregistrée ou non.</summary>
    /// <remarks>RG-M04-005, RG-M08-004.</remarks>
    [ObservableProperty]
    private string _printTooltipText = string.Empty;

    /// <summary>
    /// Vrai lorsque l‚Äô√©diteur est vraiment invisible, l‚Äôaper√ßu d‚Äôimpression le recouvrant (RG-M04-005, RG-M08-004).
    /// </summary>
    private bool IsCoveredByPreview => PrintPreview.IsOpen;

    /// <summary>Revient √Ý la liste des ordonnances du patient.</summary>
    [RelayCommand]
    private void Close()
    {
        // While the print preview covers the editor, Close does nothing.
        if (IsCoveredByPreview)
        {
            return;
        }

        // Stopping the timer keeps a pending tick from hiding a toast after the screen has been
        // left.
        _toastTimer.Stop();
        _navigation.ShowList();
    }

    /// <summary>Accus√©s de r√©ception de changement de langue ; tient le s√©lecteur et les alertes d√©j√Ý rendus √Ý jour.</summary>
    public void Receive(LanguageChangedMessage message)
    {
        // Rebuilding the options keeps the chosen emission language and refreshes its presets. The
        // placeholder number, weight and tooltip are then relocalized, and the current ErrorKey is
        // translated again.
        BuildLanguageOptions();
        ApplyHeaderTexts();
        ApplyPrintTooltip();
        OnErrorKeyUpdated();
    }

    /// <summary>R√©cup√®re une consultation apport√©e par la navigation (RG-M04-001).</summary>
    public override async Task OnNavigatedToAsync()
    {
        // Without a pending request the editor keeps its current state, so coming back to the
        // screen with no new request leaves the edit as it was.
        PrescriptionEditorRequest? request = _navigation.PendingRequest;
        if (request is null)
        {
            return;
        }

        // Reset clears all per-prescription state first, so lines, alerts and confirmed allergies
        // from the previous patient do not carry over.
        Reset();
        // A prescription id wins over a patient id, and LoadPrescriptionAsync takes the patient
        // from the stored prescription. When neither id is set, the editor stays reset.
        if (request.PrescriptionId is int prescriptionId)
        {
            await LoadPrescriptionAsync(prescriptionId);
        }
        else if (request.PatientId is int dossier)
        {
            // A new prescription shows a pending placeholder as its number until the first save
            // returns the real one. Practitioners and templates load before the patient header.
            PatientId = dossier;
            _consultationId = request.ConsultationId;
            NumberText = _localization.GetString("Prescriptions_Editor_NumberPending");
            await LoadReferenceDataAsync();
            await LoadPatientAsync(dossier);
        }
    }

    /// <summary>Suppression d‚Äôune ligne (RG-M04-016).</summary>
    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private async Task RemoveLineAsync(PrescriptionLineRow? row)
    {
        // The command parameter wins; without one the command acts on SelectedLine. When Remove
        // returns false (the row is not in Lines), no alert refresh runs.
        PrescriptionLineRow? target = row ?? SelectedLine;
        if (target is null || !Lines.Remove(target))
        {
            return;
        }

        // Removing a line can change interactions, so alerts are checked again. With no line left,
        // RefreshAlertsAsync only clears alerts and confirmed allergies.
        await RefreshAlertsAsync();
    }

    /// <summary>Ouvre la calculatrice embarqu√©e sur la ligne cibl√©e (RG-M04-015).</summary>
    [RelayCommand(CanExecute = nameof(CanOpenDoseCalculator))]
    private async Task OpenDoseCalculatorAsync(PrescriptionLineRow? row)
    {
        // The parameter wins; without one the command uses SelectedLine.
        PrescriptionLineRow? target = row ?? SelectedLine;
        if (target is null)
        {
            return;
        }

        // Making the target the selected line is what lets OnPosologyInserted write the calculator
        // result back to this row.
        SelectedLine = target;
        // The emission language falls back to the interface language when none is chosen. The
        // stored weight, possibly null, is handed to the calculator.
        await DoseCalculator.OpenAsync(target, SelectedLanguage?.Language ?? _localization.CurrentLanguage, _patientWeightKg);
    }

    /// <summary>Ouvre le pav√© de posologie de la ligne cibl√©e (RG-M04-026).</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void OpenPosologyKeypad(PrescriptionLineRow? row)
    {
        PrescriptionLineRow? target = row ?? SelectedLine;
        if (target is null)
        {
            return;
        }

        // The keypad result comes back through OnPosologyComposed into SelectedLine, so the target
        // is selected before the keypad opens with its label and current dosage.
        SelectedLine = target;
        PosologyKeypad.Open(target.Label, target.Dosage, SelectedLanguage?.Language ?? _localization.CurrentLanguage);
    }

    /// <summary>
    /// Confirmation d‚Äôallergie : les lignes en suspens rentrent m√™me √Ý l‚Äôenregistrement suivant (RG-M04-016).
    /// </summary>
    [RelayCommand]
    private async Task ConfirmAllergyAsync()
    {
        // Without a held allergy there is nothing to confirm.
        if (!HasPendingAllergy)
        {
            return;
        }

        // Signatures are recorded before the rows are inserted, so the refresh below counts these
        // allergies as confirmed and does not hold them again.
        foreach (string signature in _pendingAllergySignatures)
        {
            _confirmedAllergies.Add(signature);
        }

        // The held rows are captured, then the pending state is cleared, before they are added to
        // Lines.
        IReadOnlyList<PrescriptionLineRow> pending = _pendingLines;
        _pendingLines = [];
        _pendingAllergySignatures = [];
        HasPendingAllergy = false;
        foreach (PrescriptionLineRow row in pending)
        {
            Lines.Add(row);
        }

        // The count logged is the number of rows just inserted.
        LogAllergyConfirmed(PatientId, pending.Count);
        // The recheck covers every line, including the confirmed ones. If it fails, the rows stay
        // inserted and only the error key is set.
        await RefreshAlertsAsync();
    }

    /// <summary>
    /// Refus : la derni√®re action est annul√©e, la s√©lection du mod√®le sert √Ý nouveau (RG-M04-020, RG-M04-016).
    /// </summary>
    [RelayCommand]
    private async Task DismissPendingAsync()
    {
        // Rejecting drops the held rows and their signatures without touching Lines or
        // _confirmedAllergies. The refresh then redraws the alerts for what Lines actually holds.
        _pendingLines = [];
        _pendingAllergySignatures = [];
        HasPendingAllergy = false;
        await RefreshAlertsAsync();
    }

    /// <summary>Sauvegarde l‚Äôordonnance (RG-M04-001, RG-M04-016).</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // A save is ignored while the print preview covers the editor.
        if (IsCoveredByPreview)
        {
            return;
        }

        // The local check runs first: no lines, or any line with a blank dosage, sets an error key
        // and stops before any server call.
        string? localError = ValidateLocally();
        if (localError is not null)
        {
            ErrorKey = localError;
            return;
        }

        // A fresh alert check runs just before saving. A failed check (false) or a blocking
        // allergy still unconfirmed stops here, so the request is only sent when no allergy is
        // pending.
        if (!await RefreshAlertsAsync() || HasPendingAllergy)
        {
            return;
        }

        // Dosages are trimmed to null when blank, and durations are parsed to days or null.
        List<PrescriptionLineRequest> lines = BuildLineRequests();
        PrescriptionSaveResultDto result;
        try
        {
            IsBusy = true;
            ErrorKey = null;

            // CanSave guarantees SelectedPractitioner, and BuildLanguageOptions always leaves a
            // language selected. An existing id is updated; otherwise a prescription is created
            // for PatientId. The last argument is true once any allergy has been confirmed.
            result = _prescriptionId is int id
                ? await _prescriptions.UpdatePrescriptionAsync(id,
                    new UpdatePrescriptionRequest(SelectedPractitioner!.Id, SelectedLanguage!.Language, lines,
                        _consultationId, _patientWeightKg, Trimmed(Notes), _confirmedAllergies.Count > 0))
                : await _prescriptions.CreatePrescriptionAsync(
                    new CreatePrescriptionRequest(PatientId, SelectedPractitioner!.Id, SelectedLanguage!.Language,
                        lines, _consultationId, _patientWeightKg, Trimmed(Notes), _confirmedAllergies.Count > 0));
        }
        catch (ApiException ex)
        {
            // The server's code becomes the error key, which OnErrorKeyUpdated translates. The
            // editor keeps its unsaved state.
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            // The busy flag is lowered on success and on failure alike.
            IsBusy = false;
        }

        // The saved prescription replaces the id, number, lines and printed flag. ApplyWarnings
        // then shows the pre-save blocking alerts together with the server's warnings.
        ApplyPrescription(result.Prescription);
        ApplyWarnings(result.Warnings);
        LogPrescriptionSaved(result.Prescription.Id, PatientId, result.Prescription.Lines.Count);
        ShowToast("Prescriptions_Editor_ToastSaved");
    }

    /// <summary>Enregistre l‚Äô√©tat courant comme mod√®le (RG-M04-020).</summary>
    [RelayCommand(CanExecute = nameof(CanSaveAsTemplate))]
    private void SaveAsTemplate()
    {
        // The dialog gets the rows as they stand, saved or not.
        TemplateDialog.OpenForLines(Lines);
    }

    /// <summary>Ouvre l‚Äôaper√ßu d‚Äôimpression de l‚Äôordonnance enregistr√©e (RG-M04-005, RG-M08-004).</summary>
    /// <remarks>
    /// L’émission passe par l’écran Documents ; au retour de l’aperçu, l’ordonnance est relue afin que
    /// le verrouillage de l’éditeur suive l’état enregistré.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAsync()
    {
        // Printing needs a stored id; CanPrint gates on the same condition through IsSaved.
        if (_prescriptionId is not int prescriptionId)
        {
            return;
        }

        // The preview emits in the emission language, or in the interface language when none is
        // chosen.
        bool opened = await PrintPreview.OpenForEmissionAsync(
            DocumentType.Prescription, prescriptionId,
            language: SelectedLanguage?.Language ?? _localization.CurrentLanguage);
        // The only early return is a preview that did not open and reports a pending emission.
        // Every other outcome logs and rereads the prescription, which can set IsPrinted and lock
        // the editor.
        if (!opened && PrintPreview.IsPendingEmission)
        {
            return;
        }

        LogPrescriptionPrinted(prescriptionId);
        await LoadPrescriptionAsync(prescriptionId);
    }

    /// <summary>Masque le toast.</summary>
    [RelayCommand]
    private void DismissToast()
    {
        // This also runs on each tick, which stops the timer so it fires once per ShowToast.
        _toastTimer.Stop();
        IsToastVisible = false;
    }

    /// <summary>
    /// Removing needs edit rights and a target row, taken from the parameter or else SelectedLine.
    /// </summary>
    private bool CanRemoveLine(PrescriptionLineRow? row) => CanEdit && (row ?? SelectedLine) is not null;

    /// <summary>
    /// The calculator does not depend on CanEdit. It only needs a target row whose medication has a
    /// dose calculator rule.
    /// </summary>
    private bool CanOpenDoseCalculator(PrescriptionLineRow? row)
    {
        PrescriptionLineRow? target = row ?? SelectedLine;
        return target is not null && target.HasDoseCalculatorRule;
    }

    /// <summary>
    /// Saving needs write access, an unprinted prescription and a chosen practitioner. Line and
    /// dosage checks happen inside SaveAsync.
    /// </summary>
    private bool CanSave() => CanEdit && SelectedPractitioner is not null;

    /// <summary>
    /// Only write access is needed, so saving as a template stays available after printing.
    /// </summary>
    private bool CanSaveAsTemplate() => CanWrite;

    private bool CanPrint() => IsSaved;

    private void OnMedicationChosen(object? sender, MedicationSuggestion suggestion)
    {
        // Event handlers cannot await, so the task runs unobserved. TryAddLinesAsync catches
        // ApiException itself.
        _ = TryAddLinesAsync([ToRow(suggestion)]);
    }

    private void OnFreeTextRequested(object? sender, string freeText)
    {
        // A free-text row carries only the typed text and no medication id.
        _ = TryAddLinesAsync([new PrescriptionLineRow(freeText)]);
    }

    private void OnCustomMedicationRequested(object? sender, string commercialName)
    {
        // The search is cleared before the dialog opens. The saved medication returns through
        // OnMedicationCreated.
        Search.Clear();
        MedicationDialog.Open(commercialName);
    }

    private void OnMedicationCreated(object? sender, MedicationDto medication)
    {
        // The new medication is rebuilt as a search suggestion, so it takes the same row mapping
        // and alert check as a picked one.
        _ = TryAddLinesAsync([ToRow(new MedicationSuggestion(medication.Id, medication.CommercialName, medication.Inn,
            medication.Form, medication.Strength, medication.AllergyFamily, medication.HasDoseCalculatorRule))]);
    }

    private void OnPosologyInserted(object? sender, DoseCalculationResult result)
    {
        // The result goes to SelectedLine, set by OpenDoseCalculatorAsync. If the selection was
        // cleared in the meantime, the result is dropped.
        PrescriptionLineRow? target = SelectedLine;
        if (target is null)
        {
            return;
        }

        target.Dosage = result.Dosage;
        // The calculator's weight replaces the stored weight, shows in the header and goes with
        // the next save.
        _patientWeightKg = result.WeightKg;
        ApplyWeightText();
        ShowToast("Prescriptions_Editor_ToastPosologyInserted");
    }

    private void OnPosologyComposed(object? sender, string dosage)
    {
        PrescriptionLineRow? target = SelectedLine;
        if (target is null)
        {
            return;
        }

        // The keypad only sets the dosage; the weight is not touched.
        target.Dosage = dosage;
        ShowToast("Prescriptions_Editor_ToastPosologyInserted");
    }

    private void OnTemplateSaved(object? sender, PrescriptionTemplateDto template)
    {
        // The toast shows at once, and the template list reloads in the background so the new
        // template appears in the selector.
        ShowToast("Prescriptions_Editor_ToastTemplateSaved");
        _ = LoadTemplatesAsync();
    }

    /// <summary>
    /// Here the server applies the template for the patient and returns both the lines and the
    /// alerts in one call, so no separate alert check precedes the decision.
    /// </summary>
    private async Task ApplyTemplateAsync(int templateId)
    {
        PrescriptionTemplateApplicationDto application;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            application =
                await _prescriptions.ApplyTemplateAsync(templateId, new ApplyPrescriptionTemplateRequest(PatientId));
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
            // Clearing the selection under the guard, in finally, frees the selector whatever the
            // outcome, so the same template can be picked again.
            ResetTemplateSelection();
        }

        // Template rows start without a dose calculator rule.
        List<PrescriptionLineRow> candidates = application.Lines.Select(ToRow).ToList();
        // Allergies already confirmed are filtered out. If any remain, every template row is held
        // back together.
        List<PrescriptionAlertDto> allergies = SelectUnconfirmed(application.Alerts.Blocking);
        if (allergies.Count > 0)
        {
            HoldForConfirmation(candidates, allergies, application.Alerts.Warnings);
            return;
        }

        // The rows are inserted, then RefreshAlertsAsync checks alerts over the whole list.
        foreach (PrescriptionLineRow row in candidates)
        {
            Lines.Add(row);
        }

        LogTemplateApplied(templateId, candidates.Count);
        await RefreshAlertsAsync();
    }

    private async Task TryAddLinesAsync(IReadOnlyList<PrescriptionLineRow> candidates)
    {
        // The check runs on the current lines followed by the candidates, so alert indexes match
        // positions after insertion. With 2 existing lines and 1 candidate, the candidate is sent
        // at index 2 and, once accepted, sits at Lines[2].
        List<PrescriptionLineRow> preview = Lines.Concat(candidates).ToList();
        PrescriptionAlertsDto alerts;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            alerts = await _prescriptions.CheckAlertsAsync(
                new CheckPrescriptionAlertsRequest(PatientId, BuildLineRequests(preview)));
        }
        catch (ApiException ex)
        {
            // On failure the candidates are discarded and the log notes that the line was not
            // added.
            ErrorKey = ex.ErrorCode;
            LogAlertCheckFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Only allergies not yet confirmed hold the candidates back.
        List<PrescriptionAlertDto> allergies = SelectUnconfirmed(alerts.Blocking);
        if (allergies.Count > 0)
        {
            HoldForConfirmation(candidates, allergies, alerts.Warnings);
            return;
        }

        // The rows go in before ApplyAlerts, so MarkAlertedLines can flag them by index.
        foreach (PrescriptionLineRow row in candidates)
        {
            Lines.Add(row);
        }

        ApplyAlerts(alerts);
    }

    /// <summary>Recompute la r√©gion basse sur le contenu courant de l‚Äô√©diteur (RG-M04-016 2e contr√¥le).</summary>
    private async Task<bool> RefreshAlertsAsync()
    {
        // With no line there is no server call. ClearAlerts also drops held rows and confirmed
        // allergies, so an emptied prescription starts the allergy flow again.
        if (Lines.Count == 0)
        {
            ClearAlerts();
            return true;
        }

        // Returns false only on ApiException, which SaveAsync reads as a reason to stop.
        try
        {
            IsBusy = true;
            PrescriptionAlertsDto alerts = await _prescriptions.CheckAlertsAsync(
                new CheckPrescriptionAlertsRequest(PatientId, BuildLineRequests()));
            ApplyAlerts(alerts);
            return true;
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogAlertCheckFailed(ex.StatusCode, ex.ErrorCode);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Suspend les lignes candidates derri√®re l‚Äôalerte bloquante d‚Äôallergie (RG-M04-016 2e contr√¥le) ‚Äî rien
    /// n‚Äôest ins√©r√© dans l‚Äô√©diteur avant la confirmation explicite du m√©decin.
    /// </summary>
    private void HoldForConfirmation(IReadOnlyList<PrescriptionLineRow> candidates,
        IReadOnlyList<PrescriptionAlertDto> blocking, IReadOnlyList<PrescriptionAlertDto> warnings)
    {
        // The candidates become pending without touching Lines. A new hold replaces any earlier
        // pending set rather than adding to it.
        _pendingLines = candidates;
        _pendingAllergySignatures = blocking.Select(Signature).ToList();
        // Blocking rows come first, then warnings.
        Alerts.Clear();
        foreach (PrescriptionAlertDto alert in blocking)
        {
            Alerts.Add(ToAlertRow(alert));
        }

        foreach (PrescriptionAlertDto warning in warnings)
        {
            Alerts.Add(ToAlertRow(warning));
        }

        HasAlertRows = Alerts.Count > 0;
        HasPendingAllergy = true;
        // Only indexes inside Lines flag a row. An index that points at a held candidate past the
        // end of Lines marks nothing.
        MarkAlertedLines(blocking, warnings);
        LogAllergyBlocked(PatientId, blocking.Count);
    }

    /// <summary>Injecte le r√©sultat d‚Äôun contr√¥le d‚Äôalertes dans la r√©gion basse (RG-M04-016).</summary>
    private void ApplyAlerts(PrescriptionAlertsDto alerts)
    {
        // Kept so ApplyWarnings can show the same blocking alerts after a save.
        _displayedBlocking = alerts.Blocking;
        Alerts.Clear();
        foreach (PrescriptionAlertDto blocking in alerts.Blocking)
        {
            Alerts.Add(ToAlertRow(blocking));
        }

        foreach (PrescriptionAlertDto warning in alerts.Warnings)
        {
            Alerts.Add(ToAlertRow(warning));
        }

        HasAlertRows = Alerts.Count > 0;
        // Pending signatures are recomputed from this check, so a blocking allergy needs
        // confirmation again unless its signature is already in the set.
        List<PrescriptionAlertDto> unconfirmed = SelectUnconfirmed(alerts.Blocking);
        _pendingAllergySignatures = unconfirmed.Select(Signature).ToList();
        HasPendingAllergy = unconfirmed.Count > 0;
        // With no blocking alert, all confirmations are forgotten. For example, confirm an
        // allergy, remove its line, then add it again: the allergy is held again, provided no
        // other blocking alert remained in between.
        if (alerts.Blocking.Count == 0)
        {
            _confirmedAllergies.Clear();
        }

        MarkAlertedLines(alerts.Blocking, alerts.Warnings);
    }

    /// <summary>
    /// Apr√®s l‚Äôenregistrement, les alertes affich√©es sont celles du serveur : les bloquantes de la passe de
    /// contr√¥le (RG-M04-005) accompagn√©es d‚Äô√©ventuels avertissements calcul√©s avec la s√©quence d‚Äôordonnance r√©elle.
    /// </summary>
    private void ApplyWarnings(IReadOnlyList<PrescriptionAlertDto> warnings)
    {
        // The region is rebuilt from the pre-save blocking list plus the save result's warnings.
        // No allergy can be pending, because SaveAsync only sends when none is.
        Alerts.Clear();
        foreach (PrescriptionAlertDto blocking in _displayedBlocking)
        {
            Alerts.Add(ToAlertRow(blocking));
        }

        foreach (PrescriptionAlertDto warning in warnings)
        {
            Alerts.Add(ToAlertRow(warning));
        }

        HasAlertRows = Alerts.Count > 0;
        HasPendingAllergy = false;
        MarkAlertedLines(_displayedBlocking, warnings);
    }

    /// <summary>
    /// Resets every piece of alert state, including confirmations and held rows. It runs when the
    /// alert check finds no lines.
    /// </summary>
    private void ClearAlerts()
    {
        Alerts.Clear();
        HasAlertRows = false;
        HasPendingAllergy = false;
        _pendingLines = [];
        _pendingAllergySignatures = [];
        _displayedBlocking = [];
        _confirmedAllergies.Clear();
        // Empty lists make the method run only its reset loop, which clears every row's flags.
        MarkAlertedLines(Array.Empty<PrescriptionAlertDto>(), Array.Empty<PrescriptionAlertDto>());
    }

    private void MarkAlertedLines(IReadOnlyList<PrescriptionAlertDto> blocking, IReadOnlyList<PrescriptionAlertDto> warnings)
    {
        // Flags are reset first, so rows no longer cited lose their marks. Blocking alerts set
        // both flags; warnings set only HasAlert.
        foreach (PrescriptionLineRow row in Lines)
        {
            row.HasAlert = false;
            row.HasBlockingAlert = false;
        }

        foreach (PrescriptionAlertDto alert in blocking)
        {
            if (TryGetLine(alert.LineIndex, out PrescriptionLineRow? line))
            {
                line!.HasAlert = true;
                line.HasBlockingAlert = true;
            }
        }

        foreach (PrescriptionAlertDto alert in warnings)
        {
            if (TryGetLine(alert.LineIndex, out PrescriptionLineRow? line))
            {
                line!.HasAlert = true;
            }

            // An interaction warning can also point at a second line. A null TargetLineIndex
            // becomes -1, which TryGetLine rejects.
            if (TryGetLine(alert.TargetLineIndex ?? -1, out PrescriptionLineRow? target))
            {
                target!.HasAlert = true;
            }
        }
    }

    private bool TryGetLine(int index, out PrescriptionLineRow? line)
    {
        // Indexes come from the server and are bounds-checked against the current Lines.
        if (index >= 0 && index < Lines.Count)
        {
            line = Lines[index];
            return true;
        }

        line = null;
        return false;
    }

    /// <summary>Clés de confirmation d‚Äôallergie encore non acquises (RG-M04-016).</summary>
    private List<PrescriptionAlertDto> SelectUnconfirmed(IReadOnlyList<PrescriptionAlertDto> blocking) =>
        blocking.Where(alert => !_confirmedAllergies.Contains(Signature(alert))).ToList();

    /// <summary>
    /// Pairs the medication id and the history id with a pipe, formatted in invariant culture so
    /// the key does not change with the interface language. Medication 12 with history 3 gives
    /// "12|3".
    /// </summary>
    private static string Signature(PrescriptionAlertDto alert) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{alert.MedicationId}|{alert.MedicalHistoryId}");

    private PrescriptionAlertRow ToAlertRow(PrescriptionAlertDto alert)
    {
        // The alert code with dashes replaced by underscores becomes the row key; "A-B" gives
        // "A_B".
        string key = alert.ErrorCode.Replace('-', '_');
        // Blocking rows use the allergy template filled with the history label, and carry whether
        // their signature is already confirmed.
        if (alert.IsBlocking)
        {
            return new PrescriptionAlertRow(key,
                _localization.GetFormattedErrorMessage(AllergyKey, alert.MedicalHistoryLabel ?? string.Empty),
                IsBlocking: true, alert.LineIndex, _confirmedAllergies.Contains(Signature(alert)));
        }

        // The therapy text is the target medication label. Failing that, it is the localized label
        // of the target history type (key "MedicalHistoryType_" plus the type), then the history
        // label, then empty.
        string therapy = alert.TargetMedicationLabel
                      ?? (alert.TargetHistoryType is { } type
                          ? _localization.GetEnumLabel($"MedicalHistoryType_{type}")
                          : alert.MedicalHistoryLabel ?? string.Empty);
        // The message follows the interface language and falls back to the other one. Trailing
        // spaces and periods are trimmed, so "Risk increased. " becomes "Risk increased".
        string message = (_localization.CurrentLanguage == Language.Ar
                ? alert.MessageAr ?? alert.MessageFr ?? string.Empty
                : alert.MessageFr ?? alert.MessageAr ?? string.Empty)
            .TrimEnd(' ', '.');
        // Non-blocking rows are never marked confirmed.
        return new PrescriptionAlertRow(key,
            _localization.GetFormattedErrorMessage(InteractionKey, alert.MedicationLabel ?? string.Empty, therapy, message),
            IsBlocking: false, alert.LineIndex, false);
    }

    /// <summary>
    /// On an API error the editor stays in its reset state and shows the error.
    /// </summary>
    private async Task LoadPrescriptionAsync(int prescriptionId)
    {
        PrescriptionDto prescription;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            prescription = await _prescriptions.GetPrescriptionAsync(prescriptionId);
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

        // Practitioners must be loaded before ApplyPrescription, so the stored practitioner id can
        // be matched in the list.
        PatientId = prescription.PatientId;
        await LoadReferenceDataAsync();
        ApplyPrescription(prescription);
        await LoadPatientAsync(prescription.PatientId);
        // The printed notice is set after the loads above, so it is the banner left showing.
        if (prescription.IsPrinted)
        {
            // Ordonnance déjà imprimée : l’éditeur le signale (RG-M04-005).
            ErrorKey = "ERR_M04_09";
        }
    }

    /// <summary>
    /// Dose calculator flags are taken from the rows shown now, per medication id: true if any
    /// displayed row with that id has the rule. After a save or a reprint, the flags carry over.
    /// After a fresh load Lines is empty, so every loaded row starts without the rule.
    /// </summary>
    private void ApplyPrescription(PrescriptionDto prescription)
    {
        // La règle de calcul de dose n’est pas relue : on la reprend des lignes déjà affichées (RG-M04-015).
        Dictionary<int, bool> calculatorByMedication = Lines.Where(line => line.MedicationId is not null)
            .GroupBy(line => line.MedicationId!.Value)
            .ToDictionary(group => group.Key, group => group.Any(line => line.HasDoseCalculatorRule));

        // Going through SetPrescriptionId updates IsSaved, the print command and the tooltip.
        SetPrescriptionId(prescription.Id);
        _consultationId = prescription.ConsultationId;
        _patientWeightKg = prescription.PatientWeightKg;
        NumberText = prescription.Number;
        Notes = prescription.Notes ?? string.Empty;
        // Setting IsPrinted also notifies CanEdit and re-evaluates the edit commands.
        IsPrinted = prescription.IsPrinted;
        // When the stored language is not offered, the first option, French, is used.
        SelectedLanguage = Languages.FirstOrDefault(option => option.Language == prescription.Language) ?? Languages.FirstOrDefault();
        // When the stored practitioner is not among those loaded, the current selection is kept.
        SelectedPractitioner = Practitioners.FirstOrDefault(p => p.Id == prescription.PractitionerId) ?? SelectedPractitioner;

        // Clear and each Add raise OnLinesChanged.
        Lines.Clear();
        foreach (PrescriptionLineDto line in prescription.Lines)
        {
            Lines.Add(ToRow(line, calculatorByMedication));
        }

        // Runs after _patientWeightKg has been set above, so the header shows the stored weight.
        ApplyWeightText();
    }

    /// <summary>
    /// A practitioner load error is shown but does not stop the template load that follows.
    /// </summary>
    private async Task LoadReferenceDataAsync()
    {
        try
        {
            IsBusy = true;
            IReadOnlyList<PractitionerDto> practitioners = await _patients.GetPractitionersAsync();
            Practitioners.Clear();
            foreach (PractitionerDto practitioner in practitioners)
            {
                Practitioners.Add(practitioner);
            }

            // A single practitioner is selected automatically; with none or several, the current
            // selection is left as is.
            SelectedPractitioner = Practitioners.Count == 1 ? Practitioners[0] : SelectedPractitioner;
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

        await LoadTemplatesAsync();
    }

    /// <summary>
    /// Template errors are only logged: no banner, and IsBusy is not touched.
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        try
        {
            IReadOnlyList<PrescriptionTemplateListItemDto> templates = await _prescriptions.GetTemplatesAsync();
            // The guard covers the clear and the null assignment, so rebuilding the list does not
            // apply a template.
            _isResettingTemplateSelection = true;
            try
            {
                Templates.Clear();
                foreach (PrescriptionTemplateListItemDto template in templates)
                {
                    Templates.Add(template);
                }

                SelectedTemplate = null;
            }
            finally
            {
                _isResettingTemplateSelection = false;
            }
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    /// <summary>
    /// A failed summary is only logged, and the header keeps its previous text.
    /// </summary>
    private async Task LoadPatientAsync(int dossier)
    {
        try
        {
            PatientDetailDto patient = await _patients.GetSummaryAsync(dossier);
            // The header combines the full name with an age text; "Common_NoValue" is the key
            // passed for the age text when no age is known.
            PatientText = _localization.GetFormattedString("Prescriptions_Editor_PatientHeader",
                PatientTextFormatter.FormatFullName(patient.LastName, patient.FirstName),
                PatientTextFormatter.FormatAge(_localization, patient.AgeYears, patient.IsBirthDateEstimated, "Common_NoValue"));
        }
        catch (ApiException ex)
        {
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    /// <summary>Rejeu local des règles déterministes de RG-M04-016 avant l’appel au serveur.</summary>
    private string? ValidateLocally()
    {
        // Returns the first failing key, no lines before blank dosage; null means the check
        // passed.
        if (Lines.Count == 0)
        {
            return NoLineKey;
        }

        return Lines.Any(line => string.IsNullOrWhiteSpace(line.Dosage)) ? DosageRequiredKey : null;
    }

    private List<PrescriptionLineRequest> BuildLineRequests() => BuildLineRequests(Lines);

    /// <summary>
    /// Each row becomes a request with its medication id, free text, trimmed dosage and parsed
    /// duration, in list order.
    /// </summary>
    private static List<PrescriptionLineRequest> BuildLineRequests(IEnumerable<PrescriptionLineRow> lines) =>
        lines.Select(line => new PrescriptionLineRequest(line.MedicationId, line.FreeText, Trimmed(line.Dosage),
            ParseDuration(line.DurationText))).ToList();

    /// <summary>
    /// Only a positive integer in invariant format counts: "7" gives 7 and " 14 " gives 14, while
    /// "0", "-3", "7.5" or "" give null.
    /// </summary>
    private static int? ParseDuration(string durationText) =>
        int.TryParse(durationText.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int days) && days > 0
            ? days
            : null;

    /// <summary>
    /// Blank or whitespace becomes null; anything else is trimmed.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Rows from suggestions take the calculator rule reported by the search.
    /// </summary>
    private static PrescriptionLineRow ToRow(MedicationSuggestion suggestion) =>
        new(suggestion.Id, suggestion.DisplayLabel, suggestion.Inn, suggestion.Strength,
            suggestion.HasDoseCalculatorRule);

    /// <summary>
    /// A line with a medication id gets the formatted label and the rule from the map (false when
    /// absent). Any other line becomes a free-text row. The duration is written in invariant
    /// culture, or left empty when null.
    /// </summary>
    private static PrescriptionLineRow ToRow(PrescriptionLineDto line, Dictionary<int, bool> calculatorByMedication) =>
        line.MedicationId is int id
            ? new PrescriptionLineRow(id,
                PrescriptionTextFormatter.FormatMedication(line.MedicationCommercialName, line.MedicationStrength, line.MedicationForm),
                line.MedicationInn ?? string.Empty, line.MedicationStrength ?? string.Empty,
                calculatorByMedication.TryGetValue(id, out bool rule) && rule)
            { Dosage = line.Dosage, DurationText = line.DurationDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty }
            : new PrescriptionLineRow(line.FreeText ?? string.Empty) { Dosage = line.Dosage, DurationText = line.DurationDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty };

    /// <summary>
    /// Template lines start without a calculator rule and are otherwise mapped like stored lines.
    /// </summary>
    private static PrescriptionLineRow ToRow(PrescriptionTemplateLineDto line) =>
        line.MedicationId is int id
            ? new PrescriptionLineRow(id,
                PrescriptionTextFormatter.FormatMedication(line.MedicationCommercialName, line.MedicationStrength, line.MedicationForm),
                line.MedicationInn ?? string.Empty, line.MedicationStrength ?? string.Empty, false)
            { Dosage = line.Dosage, DurationText = line.DurationDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty }
            : new PrescriptionLineRow(line.FreeText ?? string.Empty) { Dosage = line.Dosage, DurationText = line.DurationDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty };

    /// <summary>
    /// Runs on each collection change and keeps the empty and free-text flags and the save command
    /// state in line with Lines.
    /// </summary>
    private void OnLinesChanged()
    {
        IsEmpty = Lines.Count == 0;
        HasFreeTextLine = Lines.Any(line => line.IsFreeText);
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The header weight is empty when no weight is known.
    /// </summary>
    private void ApplyWeightText() => WeightText = _patientWeightKg is decimal weight
        ? _localization.GetFormattedString("Prescriptions_Editor_Weight",
            PrescriptionTextFormatter.FormatQuantityForDisplay(weight))
        : string.Empty;

    /// <summary>Vrai une fois l'ordonnance enregistrée : elle a un identifiant et peut être imprimée.</summary>
    public bool IsSaved => _prescriptionId is not null;

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it raises IsSaved, re-evaluates
    /// PrintCommand and refreshes the tooltip.
    /// </summary>
    private void SetPrescriptionId(int? value)
    {
        if (_prescriptionId == value)
        {
            return;
        }

        _prescriptionId = value;
        OnPropertyChanged(nameof(IsSaved));
        PrintCommand.NotifyCanExecuteChanged();
        ApplyPrintTooltip();
    }

    /// <summary>
    /// The tooltip depends only on IsSaved. It is refreshed from the constructor, on language
    /// change and on id change.
    /// </summary>
    private void ApplyPrintTooltip()
    {
        // RG-M04-005 : l‚Äô√©cran Documents est le seul imprimeur ; avant l‚Äôenregistrement, on explique le d√©tour.
        PrintTooltipText = _localization.GetString(IsSaved
            ? "Prescriptions_Editor_PrintReadyTooltip"
            : "Prescriptions_Editor_PrintTooltip");
    }

    /// <summary>Recharge, si besoin, les textes calcul√©s √Ý la langue.</summary>
    private void ApplyHeaderTexts()
    {
        // Only the pending placeholder is localized; a real number from the server is left as it
        // is.
        if (_prescriptionId is null)
        {
            NumberText = _localization.GetString("Prescriptions_Editor_NumberPending");
        }

        ApplyWeightText();
    }

    private void BuildLanguageOptions()
    {
        // Le choix de l‚Äô√©metteur est conserv√© sur un changement d‚Äôappli ‚Äî suit la langue √Ý la premi√®re visite (RG-M04-029).
        Language current = SelectedLanguage?.Language ?? _localization.CurrentLanguage;
        Languages.Clear();
        Languages.Add(new PrescriptionLanguageOption(Language.Fr, _localization.GetString("Common_LanguageFrench")));
        Languages.Add(new PrescriptionLanguageOption(Language.Ar, _localization.GetString("Common_LanguageArabic")));
        // The assignment usually triggers OnSelectedLanguageChanged. The explicit call below also
        // fills the presets when the assignment raises no change.
        SelectedLanguage = Languages.FirstOrDefault(option => option.Language == current) ?? Languages[0];
        BuildDosagePresets();
    }

    partial void OnSelectedLanguageChanged(PrescriptionLanguageOption? value) => BuildDosagePresets();

    /// <summary>
    /// Pr√©r√©glages de posologie pour la langue d‚Äô√©mission ‚Äî textes du catalogue, info pour le p√¥le Documents (RG-M04-029, A24).
    /// </summary>
    private void BuildDosagePresets()
    {
        // Keys are built per rank, so Arabic rank 3 gives "Prescriptions_Dosage_Ar_3". Every
        // language other than Arabic uses the "Fr" keys.
        string choice = SelectedLanguage?.Language == Language.Ar ? "Ar" : "Fr";
        DosagePresets.Clear();
        for (int rank = 1; rank <= DosagePresetCount; rank++)
        {
            DosagePresets.Add(_localization.GetString(
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Prescriptions_Dosage_{choice}_{rank}")));
        }
    }

    /// <summary>
    /// Pr√©r√©glages visibles par le m√©decin ‚Äî N-M04-02.
    /// </summary>
    private const int DosagePresetCount = 8;

    /// <summary>
    /// A user choice applies the template. Guarded resets and null values are ignored.
    /// </summary>
    partial void OnSelectedTemplateChanged(PrescriptionTemplateListItemDto? value)
    {
        if (_isResettingTemplateSelection || value is null)
        {
            return;
        }

        // Runs without awaiting; ApplyTemplateAsync clears the selection when it is done.
        _ = ApplyTemplateAsync(value.Id);
    }

    /// <summary>
    /// Clears the selector without triggering a template application.
    /// </summary>
    private void ResetTemplateSelection()
    {
        _isResettingTemplateSelection = true;
        try
        {
            SelectedTemplate = null;
        }
        finally
        {
            _isResettingTemplateSelection = false;
        }
    }

    /// <summary>
    /// Stop followed by Start restarts the countdown: a second toast shown 3 seconds into the first
    /// stays for the full ToastSeconds.
    /// </summary>
    private void ShowToast(string messageKey)
    {
        ToastText = _localization.GetString(messageKey);
        IsToastVisible = true;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    /// <summary>
    /// Runs once per countdown, since DismissToast stops the timer.
    /// </summary>
    private void OnToastTick(object? sender, EventArgs e) => DismissToast();

    /// <summary>
    /// Clears the per-prescription state. SelectedPractitioner, SelectedLanguage and the toast are
    /// not touched here.
    /// </summary>
    private void Reset()
    {
        // Going through SetPrescriptionId also resets IsSaved, the print command and the tooltip.
        SetPrescriptionId(null);
        _consultationId = null;
        _patientWeightKg = null;
        _pendingLines = [];
        _pendingAllergySignatures = [];
        _confirmedAllergies.Clear();
        Lines.Clear();
        Alerts.Clear();
        HasAlertRows = false;
        HasPendingAllergy = false;
        IsPrinted = false;
        Notes = string.Empty;
        NumberText = string.Empty;
        PatientText = string.Empty;
        WeightText = string.Empty;
        SelectedLine = null;
        ErrorKey = null;
        Search.Clear();
    }

    /// <summary>
    /// These partial methods are implemented by the LoggerMessage source generator from their
    /// attributes.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} enregistree pour le dossier {PatientId} ({LineCount} lignes)")]
    private partial void LogPrescriptionSaved(int prescriptionId, int patientId, int lineCount);

    [LoggerMessage(EventId = 5301, Level = LogLevel.Information,
        Message = "Ordonnance {PrescriptionId} imprimee — relecture pour verrouillage (RG-M04-005)")]
    private partial void LogPrescriptionPrinted(int prescriptionId);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Dossier {PatientId} : {AlertCount} alertes d'allergie bloquantes (RG-M04-016)")]
    private partial void LogAllergyBlocked(int patientId, int alertCount);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Dossier {PatientId} : allergie confirmee, {LineCount} lignes inserees (RG-M04-016)")]
    private partial void LogAllergyConfirmed(int patientId, int lineCount);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Ordonnance type {TemplateId} appliquee ({LineCount} lignes copiees, RG-M04-020)")]
    private partial void LogTemplateApplied(int templateId, int lineCount);

    /// <summary>
    /// Used by both TryAddLinesAsync and RefreshAlertsAsync whenever an alert check throws
    /// ApiException.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Controle d'alertes en echec ({StatusCode}, {ErrorCode}) — ligne non ajoutee")]
    private partial void LogAlertCheckFailed(int statusCode, string? errorCode);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Appel API ordonnance en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);
}
