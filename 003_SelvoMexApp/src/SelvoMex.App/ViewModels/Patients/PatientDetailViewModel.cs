using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Appointments;
using SelvoMex.App.ViewModels.Billing;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Imaging;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Patients;

public partial class PatientDetailViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<ConsultationSavedMessage>,
    IRecipient<PaymentRecorded>
{
    /// <summary>
    /// Clé de l'erreur de validation d'un antécédent sans libellé.
    /// </summary>
    private const string HistoryLabelRequiredKey = "ERR_M01_14";

    /// <summary>
    /// Antécédents cliniques critiques par défaut du domaine.
    /// </summary>
    private static readonly MedicalHistoryType[] CriticalByDefaultTypes =
    [
        MedicalHistoryType.Allergy,
        MedicalHistoryType.Asthma,
        MedicalHistoryType.Hypertension,
        MedicalHistoryType.HeartDisease,
        MedicalHistoryType.Diabetes,
        MedicalHistoryType.Anticoagulant
    ];

    private readonly IPatientsApiClient _patients;
    private readonly IDocumentsApiClient _documentsApi;
    private readonly IPatientNavigationService _navigation;
    private readonly IPrescriptionNavigationService _prescriptionNavigation;
    private readonly LocalizationService _localization;
    private readonly IMessenger _messenger;
    private readonly ILogger<PatientDetailViewModel> _logger;
    /// <summary>
    /// This is kept after load so a language change or an edit can reuse the DTOs without another
    /// request.
    /// </summary>
    private IReadOnlyList<ConsultationDto> _consultations = [];
    private PatientDetailDto? _patient;
    private MedicalHistoryItem? _historyPendingDeletion;
    /// <summary>
    /// The amount is in centimes. It is set from each summary load and corrected between loads by
    /// PaymentRecorded messages.
    /// </summary>
    private long _outstandingBalanceCts;

    [ObservableProperty]
    private int patientId;

    [ObservableProperty]
    private string fullNameText = string.Empty;

    [ObservableProperty]
    private string initialsText = string.Empty;

    [ObservableProperty]
    private string ageText = string.Empty;

    [ObservableProperty]
    private string genderText = string.Empty;

    [ObservableProperty]
    private string bloodTypeText = string.Empty;

    [ObservableProperty]
    private string barcodeText = string.Empty;

    [ObservableProperty]
    private string phoneText = string.Empty;

    [ObservableProperty]
    private string wilayaText = string.Empty;

    [ObservableProperty]
    private string practitionerText = string.Empty;

    [ObservableProperty]
    private string notesText = string.Empty;

    [ObservableProperty]
    private string balanceText = string.Empty;

    [ObservableProperty]
    private bool hasOutstandingBalance;

    [ObservableProperty]
    private ObservableCollection<MedicalHistoryItem> criticalHistories = new();

    [ObservableProperty]
    private bool hasCriticalHistories;

    [ObservableProperty]
    private ObservableCollection<ConsultationItem> consultations = new();

    [ObservableProperty]
    private ConsultationItem? selectedConsultation;

    [ObservableProperty]
    private bool hasConsultations;

    [ObservableProperty]
    private string consultationsTabText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<MedicalHistoryItem> medicalHistories = new();

    [ObservableProperty]
    private bool hasMedicalHistories;

    [ObservableProperty]
    private string medicalHistoriesTabText = string.Empty;

    [ObservableProperty]
    private string documentsTabText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<PatientDocumentRow> documentRows = new();

    [ObservableProperty]
    private PatientDocumentRow? selectedDocumentRow;

    [ObservableProperty]
    private bool hasDocuments;

    [ObservableProperty]
    private MedicalHistoryTypeOption? selectedHistoryType;

    [ObservableProperty]
    private string historyLabel = string.Empty;

    [ObservableProperty]
    private string historyNotes = string.Empty;

    [ObservableProperty]
    private bool isHistoryCritical;

    [ObservableProperty]
    private bool isHistoryDeleteConfirmationOpen;

    [ObservableProperty]
    private string historyDeleteConfirmationText = string.Empty;

    [ObservableProperty]
    private string? errorText;

    public PatientDetailViewModel(
        IPatientsApiClient patients,
        IDocumentsApiClient documentsApi,
        IBillingApiClient billingApi,
        IPatientNavigationService navigation,
        IPrescriptionNavigationService prescriptionNavigation,
        LocalizationService localization,
        ConsultationDialogViewModel consultationDialog,
        OdontogramViewModel odontogram,
        TreatmentPlanViewModel treatmentPlan,
        AppointmentDialogViewModel appointmentDialog,
        DocumentEmissionViewModel documents,
        CollectPaymentViewModel collectPayment,
        CreateInvoiceViewModel createInvoice,
        PatientReceivableViewModel receivable,
        PatientImagingViewModel imaging,
        ImageImportViewModel imageImport,
        ImageViewerViewModel imageViewer,
        ImageComparisonViewModel imageComparison,
        IMessenger messenger,
        ILogger<PatientDetailViewModel> logger)
    {
        // These sub-view-models fail at construction instead of at the first event or command that
        // uses them.
        ArgumentNullException.ThrowIfNull(documents);
        ArgumentNullException.ThrowIfNull(treatmentPlan);
        ArgumentNullException.ThrowIfNull(receivable);
        ArgumentNullException.ThrowIfNull(imaging);
        ArgumentNullException.ThrowIfNull(imageImport);
        ArgumentNullException.ThrowIfNull(imageViewer);
        ArgumentNullException.ThrowIfNull(imageComparison);
        _patients = patients;
        _documentsApi = documentsApi;
        _navigation = navigation;
        _prescriptionNavigation = prescriptionNavigation;
        _localization = localization;
        _messenger = messenger;
        _logger = logger;
        ConsultationDialog = consultationDialog;
        Odontogram = odontogram;
        TreatmentPlan = treatmentPlan;
        AppointmentDialog = appointmentDialog;
        Documents = documents;
        CollectPayment = collectPayment;
        CreateInvoice = createInvoice;
        Receivable = receivable;
        Imaging = imaging;
        ImageImport = imageImport;
        ImageViewer = imageViewer;
        ImageComparison = imageComparison;
        // L'import/dépôt s'ouvre pour le dossier courant.
        Imaging.ImportRequested += OnImageImportRequested;
        Imaging.DropRequested += OnImageDropRequested;
        // Visionneuse et comparaison (pas de fusion ni de superposition).
        Imaging.ViewerRequested += OnImageViewerRequested;
        Imaging.ComparisonRequested += OnImageComparisonRequested;
        ImageImport.Completed += OnImagingCompleted;
        ImageViewer.Completed += OnImagingCompleted;
        ImageViewer.ComparisonRequested += OnImageComparisonRequested;
        // Le plan thérapeutique signe ses actes par l'API devis
        // (ADR-0035) : il porte le service de facturation pour le créer.
        TreatmentPlan.AttachBilling(billingApi, Documents.PrintPreview);
        Documents.DocumentEmitted += OnDocumentEmitted;
        Receivable.TicketReprintRequested += OnTicketReprintRequested;
        // HistoryTypes is get-only and BuildHistoryTypeOptions clears and fills it, so it must
        // exist before that call.
        HistoryTypes = [];
        BuildHistoryTypeOptions();
        DocumentFilters = [.. DocumentFilterOption.CreateDefaults(_localization)];

        // Registration comes after every collection is built, so a message handled right away
        // finds HistoryTypes and DocumentFilters populated.
        _messenger.Register<LanguageChangedMessage>(this, (_, message) => Receive(message));
        _messenger.Register<ConsultationSavedMessage>(this, (_, message) => Receive(message));
        _messenger.Register<PaymentRecorded>(this, (_, message) => Receive(message));
    }

    public ConsultationDialogViewModel ConsultationDialog { get; }

    public OdontogramViewModel Odontogram { get; }

    public TreatmentPlanViewModel TreatmentPlan { get; }

    public AppointmentDialogViewModel AppointmentDialog { get; }

    public DocumentEmissionViewModel Documents { get; }

    public CollectPaymentViewModel CollectPayment { get; }

    public CreateInvoiceViewModel CreateInvoice { get; }

    public PatientReceivableViewModel Receivable { get; }

    public PatientImagingViewModel Imaging { get; }

    public ImageImportViewModel ImageImport { get; }

    public ImageViewerViewModel ImageViewer { get; }

    public ImageComparisonViewModel ImageComparison { get; }

    public ObservableCollection<MedicalHistoryTypeOption> HistoryTypes { get; }

    public ObservableCollection<DocumentFilterOption> DocumentFilters { get; }

    public override async Task OnNavigatedToAsync()
    {
        // When navigation carries no patient id, the previously set PatientId is reloaded.
        if (_navigation.CurrentPatientId is { } patientId)
        {
            PatientId = patientId;
        }

        await LoadPatientAsync();

        // Une admission en salle d'attente ouvre la consultation liée
        // (MVVM_01 §10.2) ; si le patient s'est révélé inconnu, l'anomalie
        // ERR_M01_30 affichée prime et la consultation ne s'ouvre pas.
        if (_navigation.ConsumePendingWaitingQueueEntry() is { } entryId
            && ErrorKey is null)
        {
            await ConsultationDialog.OpenAsync(PatientId, entryId);
        }
    }

    /// <summary>
    /// <inheritdoc/>
    /// L'erreur API portée par ErrorKey est par nature une clé localisée.
    /// </summary>
    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    public void Receive(LanguageChangedMessage message)
    {
        // Reconstruit les textes dérivés de la langue (libellés de type
        // d'antécédent, solde) qui ne se rebâtissent pas tout seuls.
        BuildHistoryTypeOptions();
        // _patient is null until a first successful load, and there is nothing to re-render before
        // then.
        if (_patient is not null)
        {
            ApplyPatient(_patient);
            ApplyConsultations(_consultations);
        }

        foreach (var filter in DocumentFilters)
        {
            filter.ApplyLabels(_localization);
        }

        foreach (var row in DocumentRows)
        {
            row.ApplyLabels(_localization);
        }

        // This re-resolves the current error key in the new language. A null key leaves ErrorText
        // null.
        OnErrorKeyUpdated();
    }

    public void Receive(ConsultationSavedMessage message)
    {
        // Saves for other patients are ignored. The reload runs through the command and is not
        // awaited.
        if (message.PatientId == PatientId)
        {
            LoadCommand.Execute(null);
        }
    }

    /// <summary>
    /// Un encaissement rebâtit le solde affiché sur la fiche patient
    /// (MVVM_01 §10.2) : le nouvel encours est porté par le message.
    /// </summary>
    public void Receive(PaymentRecorded message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Payments for another patient must not alter this file's balance.
        if (message.PatientId != PatientId)
        {
            return;
        }

        // The balance is corrected locally from the message instead of reloading the file. The
        // next LoadPatientAsync replaces it with the summary's value.
        _outstandingBalanceCts = PaymentText.ToCentimes(message.NewOutstandingBalance);
        ApplyBalance();
    }

    /// <summary>
    /// Envoi manuel d'un SMS depuis la fiche patient : porté par le
    /// message d'expédition (MVVM_01 §9.4) ouvert tous numéros à la saisie.
    /// </summary>
    [RelayCommand]
    private void SendSms()
        => _messenger.Send(new ComposeSmsMessage(PatientId));

    [RelayCommand]
    private async Task LoadAsync()
    {
        await LoadPatientAsync();
    }

    [RelayCommand]
    private void BackToList()
    {
        _navigation.ShowList();
    }

    [RelayCommand]
    private async Task NewConsultationAsync()
    {
        await ConsultationDialog.OpenAsync(PatientId);
    }

    /// <summary>
    /// Prise de rendez-vous depuis la fiche : le dialogue s'ouvre en mode
    /// rendez-vous directement sur le patient ouvert (MVVM_01 §9.3).
    /// </summary>
    [RelayCommand]
    private async Task NewAppointmentAsync()
    {
        await AppointmentDialog.OpenAsync(PatientId);
    }

    [RelayCommand]
    private void NewPrescription()
    {
        _prescriptionNavigation.ShowNewPrescription(PatientId);
    }

    /// <summary>
    /// « Imprimer un document » (MVVM_01 §9.3) : ouvre le sélecteur de
    /// canevas et l'aperçu d'impression scopé à ce patient.
    /// </summary>
    [RelayCommand]
    private async Task PrintDocumentAsync()
    {
        await Documents.OpenAsync(PatientId);
    }

    /// <summary>
    /// Encaissement sur ce dossier patient : le dialogue reçoit le
    /// patient prérempli (MVVM_01 §6.4).
    /// </summary>
    [RelayCommand]
    private async Task CollectPaymentAsync()
    {
        // The name passed is the formatted display text, not the raw DTO fields.
        await CollectPayment.OpenAsync(PatientId, FullNameText);
    }

    /// <summary>
    /// Création de devis sur ce dossier : l'assistant reçoit le patient
    /// prérempli (ADR-0035 §8) ; un devis émis recharge l'aperçu et
    /// l'onglet Documents de la fiche.
    /// </summary>
    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        // The file is reloaded only when the dialog reports that a quote was issued.
        if (await CreateInvoice.OpenAsync(PatientId))
        {
            await ReloadAfterEmissionAsync();
        }
    }

    /// <summary>
    /// Rafraîchit l'onglet Documents du dossier avec le type sélectionné
    /// (MVVM_01 §9.3), du plus récent au plus ancien.
    /// </summary>
    [RelayCommand]
    private async Task LoadDocumentsAsync()
    {
        // The same guard as LoadPatientAsync: no request is made before a patient id is known.
        if (PatientId <= 0)
        {
            return;
        }

        try
        {
            IsBusy = true;

            // This is null when no chip is selected, and Types is then passed as null.
            DocumentFilterOption? selected = DocumentFilters
                .FirstOrDefault(option => option.IsSelected);
            PagedResult<PrintableDocumentRowDto> page = await _documentsApi
                .ListForPatientAsync(PatientId, selected?.Types);

            // The newest document comes first. Id breaks ties between documents issued at the same
            // instant, so their order stays stable between refreshes. Only the items of the page
            // returned are shown.
            DocumentRows = new ObservableCollection<PatientDocumentRow>(page.Items
                .OrderByDescending(row => row.IssuedAtUtc)
                .ThenByDescending(row => row.Id)
                .Select(row => new PatientDocumentRow(row, _localization)));
            HasDocuments = DocumentRows.Count > 0;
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
    /// Changement du filtre par type : sélection exclusive (une seule
    /// puce active) puis rafraîchissement serveur.
    /// </summary>
    [RelayCommand]
    private async Task SetDocumentFilterAsync(DocumentFilterOption? filter)
    {
        // Clicking the chip that is already active neither deselects it nor triggers a reload.
        if (filter is null || filter.IsSelected)
        {
            return;
        }

        foreach (DocumentFilterOption option in DocumentFilters)
        {
            // Exclusivity is by instance, so exactly the clicked option ends up selected even if
            // two options compare equal.
            option.IsSelected = ReferenceEquals(option, filter);
        }

        await LoadDocumentsAsync();
    }

    /// <summary>
    /// « Réimprimer » d'un document émis (MVVM_01 §9.3, CDC §6.2) : le
    /// paramètre de commande (bouton de ligne) prime sur la sélection.
    /// Le rafraîchissement de l'onglet n'a lieu que si la ré-impression
    /// a abouti.
    /// </summary>
    [RelayCommand]
    private async Task ReprintDocumentAsync(PatientDocumentRow? row)
    {
        // A row passed from its own button wins over the list selection.
        PatientDocumentRow? target = row ?? SelectedDocumentRow;
        if (target is null)
        {
            return;
        }

        if (await Documents.PrintPreview.OpenForReprintAsync(target.Id, target.Type))
        {
            await LoadDocumentsAsync();
        }
    }

    /// <summary>
    /// « Éditer » d'une consultation passée (MVVM_01 §9.3, CDC §5.2) : le
    /// dialogue de consultation s'ouvre pré-rempli à partir des DTO déjà
    /// chargés.
    /// </summary>
    [RelayCommand]
    private async Task EditConsultationAsync()
    {
        ConsultationItem? item = SelectedConsultation;
        if (item is null)
        {
            return;
        }

        // Editing uses the DTOs from the last load. If the selected id is no longer among them,
        // nothing opens.
        ConsultationDto? consultation = _consultations
            .FirstOrDefault(c => c.Id == item.Id);
        if (consultation is not null)
        {
            await ConsultationDialog.OpenForEditAsync(consultation);
        }
    }

    /// <summary>
    /// Historique médical : ajoute l'antécédent au dossier courant puis
    /// recharge l'aperçu pour rafraîchir l'onglet et exposer l'identifiant
    /// d'antécédent nécessaire à sa suppression (MVVM_01 §9.3).
    /// </summary>
    [RelayCommand]
    private async Task AddMedicalHistoryAsync()
    {
        MedicalHistoryTypeOption? historyType = SelectedHistoryType;
        if (historyType is null)
        {
            return;
        }

        // A missing type returns silently, while a blank label shows the validation error. No
        // request is sent in either case.
        if (string.IsNullOrWhiteSpace(HistoryLabel))
        {
            ErrorKey = HistoryLabelRequiredKey;
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            MedicalHistoryDto created = await _patients.CreateMedicalHistoryAsync(
                PatientId,
                new CreateMedicalHistoryRequest(
                    historyType.Value,
                    HistoryLabel.Trim(),
                    IsHistoryCritical,
                    string.IsNullOrWhiteSpace(HistoryNotes) ? null : HistoryNotes.Trim()));

            LogMedicalHistoryAdded(created.Id, PatientId);
            // The inputs are cleared only on success, so a failed add keeps the entry for a retry.
            // The type and critical flag always stay as they are.
            HistoryLabel = string.Empty;
            HistoryNotes = string.Empty;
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

        // Rechargement systématique (refresh pur, MVVM_01 §9.3) : produit
        // aussi bien après un succès qu'après un échec — le dossier affiché
        // reste cohérent avec l'état serveur.
        string? failureKey = ErrorKey;
        await LoadPatientAsync();
        // LoadPatientAsync clears ErrorKey before its own calls, which would erase the add
        // failure. The saved key is put back only when the reload left no error of its own. After
        // a success, failureKey is null, so nothing is restored.
        ErrorKey ??= failureKey;
    }

    [RelayCommand]
    private void RequestDeleteMedicalHistory(MedicalHistoryItem? item)
    {
        if (item is null)
        {
            return;
        }

        // The item is held until confirm or cancel. Confirm acts on this stored item, not on the
        // current selection.
        _historyPendingDeletion = item;
        HistoryDeleteConfirmationText = _localization.GetFormattedString(
            "Patients_History_DeleteMessage",
            item.Label);
        IsHistoryDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteMedicalHistory()
    {
        _historyPendingDeletion = null;
        IsHistoryDeleteConfirmationOpen = false;
    }

    /// <summary>
    /// Confirmation de la suppression d'un antécédent côté serveur, puis
    /// rechargement du dossier pour rafraîchir l'aperçu (MVVM_01 §9.3).
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteMedicalHistoryAsync()
    {
        // Confirm without a pending request does nothing.
        MedicalHistoryItem? item = _historyPendingDeletion;
        if (item is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            await _patients.DeleteMedicalHistoryAsync(item.Id);
            LogMedicalHistoryDeleted(item.Id, PatientId);
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            // The dialog closes and the pending item is dropped even when the delete fails, so a
            // retry needs a new request.
            IsBusy = false;
            IsHistoryDeleteConfirmationOpen = false;
            _historyPendingDeletion = null;
        }

        // Rechargement systématique (refresh pur, MVVM_01 §9.3) : produit
        // aussi bien après un succès qu'après un échec — le dossier affiché
        // reste cohérent avec l'état serveur.
        string? failureKey = ErrorKey;
        await LoadPatientAsync();
        // Same restore as after adding: the reload clears ErrorKey, so a delete failure would
        // vanish. A newer error from the reload itself takes precedence.
        ErrorKey ??= failureKey;
    }

    /// <summary>
    /// Document émis par le dialogue de prévisualisation : l'aperçu du
    /// patient et l'onglet Documents se rechargent (MVVM_01 §9.3).
    /// </summary>
    private void OnDocumentEmitted(object? sender, DocumentType documentType)
    {
        // The event handler is synchronous, so the reload task is started and not awaited.
        _ = ReloadAfterEmissionAsync();
    }

    /// <summary>
    /// Ré-impression directe d'un reçu demandée depuis la créance du
    /// dossier patient (MVVM_01 §6.4).
    /// </summary>
    private void OnTicketReprintRequested(object? sender, int documentId)
    {
        // The receipt is always reprinted as a PaymentTicket, whatever the id refers to.
        _ = Documents.PrintPreview.OpenForReprintAsync(
            documentId, DocumentType.PaymentTicket);
    }

    /// <summary>
    /// Rafraîchit l'aperçu (solde, compteur de documents) ET l'onglet
    /// Documents du patient après une émission depuis son dossier.
    /// </summary>
    private async Task ReloadAfterEmissionAsync()
    {
        // The summary is reloaded first, then the Documents tab. Each load sets IsBusy itself.
        await LoadPatientAsync();
        await LoadDocumentsAsync();
    }

    /// <summary>
    /// L'onglet imagerie demande l'import de fichiers pour le dossier
    /// courant (MVVM_01 §11.4).
    /// </summary>
    private void OnImageImportRequested(object? sender, int patientId)
    {
        _ = ImageImport.OpenAsync(patientId);
    }

    /// <summary>
    /// Le dépôt de fichiers alimente directement le dialogue d'import
    /// (CDC Mod.8 §3.6, MVVM_01 §11.4).
    /// </summary>
    private void OnImageDropRequested(
        object? sender, (int PatientId, IReadOnlyList<string> FilePaths) request)
    {
        _ = ImageImport.OpenAsync(request.PatientId, request.FilePaths);
    }

    /// <summary>
    /// Visionneuse plein format d'une image du strip courant
    /// (MVVM_01 §11.4).
    /// </summary>
    private void OnImageViewerRequested(object? sender, int imageId)
    {
        // The viewer receives the strip, consultations and deleted-image flag currently shown in
        // the imaging tab, so it matches what the user saw.
        _ = ImageViewer.OpenAsync(
            Imaging.CurrentStrip, imageId, Imaging.Consultations, Imaging.ShowDeleted);
    }

    /// <summary>
    /// Comparaison de deux images côte à côte.
    /// </summary>
    private void OnImageComparisonRequested(
        object? sender, (PatientImageRowDto Left, PatientImageRowDto Right) pair)
    {
        // The deleted-image flag is passed so the comparison shows images under the same
        // visibility rule as the tab.
        _ = ImageComparison.OpenAsync(pair.Left, pair.Right, Imaging.ShowDeleted);
    }

    /// <summary>
    /// Une édition (rotation, suppression) revient de la visionneuse ou
    /// de l'import : la sélection devenue caduque est oubliée avant le
    /// rechargement.
    /// </summary>
    private void OnImagingCompleted(object? sender, ImagingCompletedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // The removed image is dropped from the selection before the refresh so the rebuilt strip
        // does not point at an image that no longer exists.
        if (e.RemovedImageId is { } removed)
        {
            Imaging.ForgetSelection(removed);
        }

        Imaging.RefreshCommand.Execute(null);
    }

    private async Task LoadPatientAsync()
    {
        // Without a positive id there is no file to load. ErrorKey and IsBusy are left untouched.
        if (PatientId <= 0)
        {
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            PatientDetailDto patient = await _patients.GetSummaryAsync(PatientId);
            _patient = patient;
            _consultations = await _patients.GetConsultationsAsync(PatientId);
            // Le solde paraît tout de suite à l'ouverture du dossier.
            _outstandingBalanceCts = patient.OutstandingBalanceCts;
            ApplyPatient(patient);
            ApplyConsultations(_consultations);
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

    private void ApplyPatient(PatientDetailDto patient)
    {
        FullNameText = PatientTextFormatter.FormatFullName(patient.LastName, patient.FirstName);
        InitialsText = FormatInitials(patient.LastName, patient.FirstName);
        AgeText = PatientTextFormatter.FormatAge(
            _localization,
            patient.AgeYears,
            patient.IsBirthDateEstimated,
            "Patients_Unspecified");
        GenderText = PatientTextFormatter.FormatGender(_localization, patient.Gender, "Patients_Unspecified");
        BloodTypeText = PatientTextFormatter.FormatOptional(_localization, patient.BloodType, "Common_NoValue");
        BarcodeText = patient.Barcode;
        PhoneText = patient.Phone;
        WilayaText = PatientTextFormatter.FormatOptional(_localization, patient.WilayaNameFr, "Common_NoValue");
        PractitionerText = PatientTextFormatter.FormatOptional(_localization, patient.PractitionerName, "Common_NoValue");
        NotesText = PatientTextFormatter.FormatOptional(_localization, patient.Notes, "Common_NoValue");
        ApplyBalance();

        // Both collections are built from the same items, so the critical banner and the history
        // tab show the same instances.
        List<MedicalHistoryItem> histories = patient.MedicalHistories.Select(ToHistoryItem).ToList();
        MedicalHistories = new ObservableCollection<MedicalHistoryItem>(histories);
        HasMedicalHistories = histories.Count > 0;

        CriticalHistories = new ObservableCollection<MedicalHistoryItem>(
            histories.Where(h => h.IsCritical));
        HasCriticalHistories = CriticalHistories.Count > 0;

        // The count is formatted with N0 in the current culture; for example, 1234 becomes "1,234"
        // in an English culture.
        MedicalHistoriesTabText = FormatTab("Patients_File_TabMedicalHistories", histories.Count);
        // Odontogramme du patient, selon son âge.
        Odontogram.Attach(patient.Id, patient.AgeYears);
        // La créance se rattache au patient ouvert (MVVM_01 §6.3).
        Receivable.Attach(patient.Id);
        // Images du dossier dans l'onglet patient (MVVM_01 §11.4).
        Imaging.Attach(patient.Id);
        // Called after Attach so role-dependent state is evaluated for the newly attached patient.
        Imaging.RefreshRole();
        // The count comes from the summary, not from DocumentRows, so the tab label is correct
        // before the Documents tab has been loaded.
        DocumentsTabText = FormatTab("Patients_File_TabDocuments", patient.DocumentCount);
    }

    /// <summary>
    /// Répercute l'encours courant (état local corrigé par les encaissements
    /// reçus) sur son affichage et son drapeau.
    /// </summary>
    private void ApplyBalance()
    {
        // Zero or a negative amount counts as settled and shows the settled text instead of an
        // amount.
        HasOutstandingBalance = _outstandingBalanceCts > 0;
        BalanceText = HasOutstandingBalance
            ? _localization.GetFormattedString(
                "Patients_File_Balance",
                PatientTextFormatter.FormatAmountDa(_localization, _outstandingBalanceCts))
            : _localization.GetString("Patients_File_BalanceSettled");
    }

    private void ApplyConsultations(IReadOnlyList<ConsultationDto> consultations)
    {
        int? selectedId = SelectedConsultation?.Id;
        Consultations = new ObservableCollection<ConsultationItem>(
            consultations.Select(ToConsultationItem));
        // The selection is restored by id after the list is rebuilt. If the consultation is gone,
        // or nothing was selected, the selection becomes null.
        SelectedConsultation = Consultations.FirstOrDefault(c => c.Id == selectedId);
        HasConsultations = Consultations.Count > 0;
        ConsultationsTabText = FormatTab("Patients_File_TabConsultations", Consultations.Count);
    }

    private static string FormatInitials(string lastName, string firstName)
    {
        // The last name's initial comes first, so "Benali", "amine" gives "BA". An empty or blank
        // part contributes nothing.
        return FirstLetter(lastName) + FirstLetter(firstName);
    }

    private static string FirstLetter(string? value)
    {
        // Null and whitespace-only names yield an empty initial instead of throwing.
        ReadOnlySpan<char> trimmed = (value ?? string.Empty).AsSpan().Trim();
        if (trimmed.IsEmpty)
        {
            return string.Empty;
        }

        // Une paire de substitution (émoji, caractère supplémentaire) forme
        // une seule initiale — jamais un demi-surrogate à l'affichage.
        int length = char.IsHighSurrogate(trimmed[0]) && trimmed.Length > 1 ? 2 : 1;
        return trimmed[..length].ToString().ToUpper(CultureInfo.CurrentCulture);
    }

    private string FormatTab(string labelKey, int count)
        => _localization.GetFormattedString(
            "Patients_File_TabWithCount",
            _localization.GetString(labelKey),
            count.ToString("N0", CultureInfo.CurrentCulture));

    private MedicalHistoryItem ToHistoryItem(MedicalHistoryDto history)
    {
        // The localization key is built from the enum member name, so renaming a
        // MedicalHistoryType member requires a matching resource key.
        string typeText = _localization.GetEnumLabel($"MedicalHistoryType_{history.Type}");
        return new MedicalHistoryItem(
            history.Id,
            typeText,
            history.Label,
            history.IsCritical,
            PatientTextFormatter.FormatOptional(_localization, history.Notes, "Common_NoValue"),
            PatientTextFormatter.FormatUtcDate(history.CreatedAtUtc),
            _localization.GetFormattedString("Patients_File_AlertItem", typeText, history.Label));
    }

    private ConsultationItem ToConsultationItem(ConsultationDto consultation)
    {
        // The total is the sum over acts of fee minus discount, in centimes. For example, acts of
        // 150000 with a 20000 discount and 50000 with none give 180000. With no acts the total is
        // 0.
        long totalCts = consultation.Acts.Sum(a => a.FeeCts - a.DiscountAmountCts);
        // Labels follow the current language: Arabic labels only when the language is Ar, French
        // for every other language.
        string actsText = string.Join(
            ", ",
            consultation.Acts.Select(a =>
                _localization.CurrentLanguage == Language.Ar
                    ? a.DentalActLabelAr
                    : a.DentalActLabelFr));

        return new ConsultationItem(
            consultation.Id,
            PatientTextFormatter.FormatDate(consultation.Date),
            consultation.PractitionerName,
            PatientTextFormatter.FormatOptional(_localization, consultation.Reason, "Common_NoValue"),
            PatientTextFormatter.FormatToothNumber(_localization, consultation.CausalToothNumber),
            PatientTextFormatter.FormatOptional(_localization, actsText, "Common_NoValue"),
            PatientTextFormatter.FormatOptional(_localization, consultation.Observation, "Common_NoValue"),
            PatientTextFormatter.FormatAmountDa(_localization, totalCts));
    }

    private void BuildHistoryTypeOptions()
    {
        MedicalHistoryType? selected = SelectedHistoryType?.Value;
        HistoryTypes.Clear();
        foreach (MedicalHistoryType type in Enum.GetValues<MedicalHistoryType>())
        {
            HistoryTypes.Add(new MedicalHistoryTypeOption(
                type,
                _localization.GetEnumLabel($"MedicalHistoryType_{type}"),
                CriticalByDefaultTypes.Contains(type)));
        }

        // This keeps the user's choice across a language rebuild by matching on the enum value,
        // and falls back to the first type otherwise. It throws if MedicalHistoryType has no
        // values. If the new option instance counts as a change, IsHistoryCritical goes back to
        // that type's default.
        SelectedHistoryType = HistoryTypes.FirstOrDefault(t => t.Value == selected)
            ?? HistoryTypes[0];
    }

    /// <summary>
    /// Suit la criticité par défaut du type choisi (MVVM_01 §9.3 — les
    /// antécédents cliniques critiques sont pré-cochés).
    /// </summary>
    partial void OnSelectedHistoryTypeChanged(MedicalHistoryTypeOption? value)
    {
        // With no type selected, the critical box is unchecked.
        IsHistoryCritical = value?.IsCriticalByDefault ?? false;
    }

    // Rappel des échecs d'appel API, sans donnée personnelle : le statut et
    // le code d'erreur normalisé suffisent (CDC §9.3).
    [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API fiche patient en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(Level = LogLevel.Information, Message = "Antecedent {MedicalHistoryId} ajoute au dossier {PatientId}")]
    private partial void LogMedicalHistoryAdded(int medicalHistoryId, int patientId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Antecedent {MedicalHistoryId} supprime du dossier {PatientId}")]
    private partial void LogMedicalHistoryDeleted(int medicalHistoryId, int patientId);
}
