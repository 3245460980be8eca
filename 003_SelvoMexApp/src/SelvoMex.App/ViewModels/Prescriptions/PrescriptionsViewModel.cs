/*
 * View model for a three-tab prescriptions screen: the history of issued prescriptions, reusable
 * prescription templates and the medication catalog. A tab loads its list the first time it is
 * shown, and a set of loaded tab indices records this; a language change reloads every tab in that
 * set. Each search box restarts its own 300 ms dispatcher timer, and the timer's tick returns the
 * list to page 1 and reloads it. Every load sets IsBusy, clears ErrorKey, calls the API client,
 * rebuilds the bound collection, reselects the previous row by Id and turns an ApiException into
 * ErrorKey. Saves from the two dialogs and deactivations reload the list they affect.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

namespace SelvoMex.App.ViewModels.Prescriptions
{
    /// <summary>
    /// Coquille du module 04 — Ordonnances : trois onglets —
    /// historique des ordonnances emises, types (modeles reutilisables) et
    /// referentiel des medicaments. Lecture libre ; creation et gestion des
    /// referentiels reservees aux utilisateurs en ecriture (RG-M04-017/-026).
    /// </summary>
    public partial class PrescriptionsViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
    {
        /// <summary>
        /// Code passed to the session to read the access level; write commands need ReadWrite on
        /// this module.
        /// </summary>
        private const string ModuleCode = "M04";
        /// <summary>
        /// Sent to the API as the page size and also used to work out the page count, so both stay
        /// consistent.
        /// </summary>
        internal const int PageSize = 50;
        internal const int SearchDebounceMilliseconds = 300;
        /// <summary>
        /// These indices must match the order of the tabs in the view; LoadTabAsync treats any
        /// index other than templates or medications as the prescriptions tab.
        /// </summary>
        internal const int PrescriptionsTabIndex = 0;
        internal const int TemplatesTabIndex = 1;
        internal const int MedicationsTabIndex = 2;

        private readonly IPrescriptionsApiClient _prescriptions;
        private readonly IPrescriptionNavigationService _navigation;
        private readonly ISessionService _session;
        private readonly LocalizationService _localization;
        private readonly ILogger<PrescriptionsViewModel> _logger;
        private readonly DispatcherTimer _prescriptionSearchTimer;
        private readonly DispatcherTimer _medicationSearchTimer;
        /// <summary>
        /// Holds the tab indices that have started a load at least once; EnsureTabLoadedAsync adds
        /// to it and ReloadLoadedTabsAsync walks it.
        /// </summary>
        private readonly HashSet<int> _loadedTabs = new();

        public PrescriptionsViewModel(
            IPrescriptionsApiClient prescriptions,
            IPrescriptionNavigationService navigation,
            ISessionService session,
            LocalizationService localization,
            PrescriptionTemplateDialogViewModel templateDialog,
            MedicationDialogViewModel medicationDialog,
            IMessenger messenger,
            ILogger<PrescriptionsViewModel> logger)
        {
            // The dialogs and the messenger are used inside this constructor, so they are checked
            // before any event or registration is wired.
            ArgumentNullException.ThrowIfNull(templateDialog);
            ArgumentNullException.ThrowIfNull(medicationDialog);
            ArgumentNullException.ThrowIfNull(messenger);

            _prescriptions = prescriptions;
            _navigation = navigation;
            _session = session;
            _localization = localization;
            _logger = logger;

            TemplateDialog = templateDialog;
            MedicationDialog = medicationDialog;
            // After a dialog saves, the matching list reloads so the new or edited row appears.
            TemplateDialog.TemplateSaved += OnTemplateSaved;
            MedicationDialog.MedicationSaved += OnMedicationSaved;

            // A DispatcherTimer created without a dispatcher uses the current thread's dispatcher,
            // so its ticks run on the thread that built the view model.
            _prescriptionSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds) };
            _prescriptionSearchTimer.Tick += OnPrescriptionSearchTick;

            _medicationSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMilliseconds) };
            _medicationSearchTimer.Tick += OnMedicationSearchTick;

            // The paging command attributes are not on IsBusy or the page flags, so this handler
            // re-evaluates CanExecute for the four paging commands when those properties change.
            PropertyChanged += OnSelfPropertyChanged;
            // The static lambda captures nothing; the recipient is passed back in as r.
            messenger.Register<PrescriptionsViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        }

        public ObservableCollection<PrescriptionListRow> Prescriptions { get; } = new();
        public ObservableCollection<PrescriptionTemplateRow> Templates { get; } = new();
        public ObservableCollection<MedicationRow> Medications { get; } = new();

        public PrescriptionTemplateDialogViewModel TemplateDialog { get; }
        public MedicationDialogViewModel MedicationDialog { get; }

        // --- Onglets ---

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanCreate))]
        [NotifyCanExecuteChangedFor(nameof(CreateInActiveTabCommand))]
        private int selectedTabIndex;

        // --- Onglet Ordonnances ---

        [ObservableProperty]
        private string prescriptionSearchText = string.Empty;

        [ObservableProperty]
        private PrescriptionListRow? selectedPrescription;

        /// <summary>
        /// One-based page number sent to the API; the previous and next commands move it and the
        /// search tick resets it to 1.
        /// </summary>
        [ObservableProperty]
        private int prescriptionPage = 1;

        [ObservableProperty]
        private string prescriptionCountText = string.Empty;

        [ObservableProperty]
        private bool hasPreviousPrescriptionPage;

        [ObservableProperty]
        private bool hasNextPrescriptionPage;

        /// <summary>
        /// Starts true so the view shows the empty state until the first load sets it.
        /// </summary>
        [ObservableProperty]
        private bool isPrescriptionListEmpty = true;

        // --- Onglet Types ---

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditTemplateCommand))]
        [NotifyCanExecuteChangedFor(nameof(DeleteTemplateCommand))]
        private PrescriptionTemplateRow? selectedTemplate;

        [ObservableProperty]
        private bool isTemplateListEmpty = true;

        // --- Onglet Medicaments ---

        [ObservableProperty]
        private string medicationSearchText = string.Empty;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeactivateMedicationCommand))]
        private MedicationRow? selectedMedication;

        /// <summary>
        /// Changing this flag sends the list back to page 1 and reloads it.
        /// </summary>
        [ObservableProperty]
        private bool includeInactiveMedications;

        [ObservableProperty]
        private int medicationPage = 1;

        [ObservableProperty]
        private string medicationCountText = string.Empty;

        [ObservableProperty]
        private bool hasPreviousMedicationPage;

        [ObservableProperty]
        private bool hasNextMedicationPage;

        [ObservableProperty]
        private bool isMedicationListEmpty = true;

        /// <summary>
        /// Localized text for ErrorKey, rebuilt through OnErrorKeyUpdated.
        /// </summary>
        [ObservableProperty]
        private string? errorText;

        /// <summary>Ecriture reservee aux utilisateurs disposant du droit lecture/ecriture sur le module.</summary>
        public bool CanWrite => _session.GetAccessLevel(ModuleCode) == AccessLevel.ReadWrite;

        // Onglets Types et Medicaments uniquement (RG-M04-017) : l'onglet Ordonnances
        // est consultatif (RG-M04-028).
        public bool CanCreate => CanWrite && SelectedTabIndex != PrescriptionsTabIndex;

        /// <summary>
        /// A null key clears the text; Receive calls this again so an error already shown is
        /// translated into the new language.
        /// </summary>
        protected override void OnErrorKeyUpdated() => ErrorText = ErrorKey == null ? null : _localization.GetErrorMessage(ErrorKey);

        public void Receive(LanguageChangedMessage message)
        {
            // The reload is not awaited, so Receive returns at once; the loads report API failures
            // through ErrorKey.
            _ = ReloadLoadedTabsAsync();
            OnErrorKeyUpdated();
        }

        /// <summary>Charge l'onglet actif au premier affichage du module.</summary>
        public override Task OnNavigatedToAsync() => EnsureTabLoadedAsync(SelectedTabIndex);

        /// <summary>
        /// CanCreate is false on the prescriptions tab, so the switch only needs cases for the
        /// templates and medications tabs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCreate))]
        private void CreateInActiveTab()
        {
            switch (SelectedTabIndex)
            {
                case TemplatesTabIndex:
                    TemplateDialog.OpenForCreate();
                    break;
                case MedicationsTabIndex:
                    MedicationDialog.Open(null);
                    break;
            }
        }

        /// <summary>
        /// Uses the row passed by the view, or the current selection if none is given; if both are
        /// null, nothing happens.
        /// </summary>
        [RelayCommand]
        private void OpenPrescription(PrescriptionListRow? row)
        {
            var target = row ?? SelectedPrescription;
            if (target != null) _navigation.ShowPrescription(target.Id);
        }

        /// <summary>
        /// The page changes before the load, so the request asks for the new page; CanExecute
        /// requires a previous page and no load in progress.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanGoPreviousPrescriptionPage))]
        private async Task PreviousPrescriptionPageAsync()
        {
            PrescriptionPage--;
            await LoadPrescriptionsAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoNextPrescriptionPage))]
        private async Task NextPrescriptionPageAsync()
        {
            PrescriptionPage++;
            await LoadPrescriptionsAsync();
        }

        /// <summary>
        /// Edit and delete share CanEditTemplate, which needs write access and either a passed row
        /// or a selected template.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditTemplate))]
        private async Task EditTemplateAsync(PrescriptionTemplateRow? row)
        {
            var target = row ?? SelectedTemplate;
            if (target != null) await TemplateDialog.OpenForEditAsync(target.Id);
        }

        /// <summary>
        /// Deactivates the template on the server. On an ApiException it sets ErrorKey and returns
        /// before reloading, so the list stays as it was; the finally clears IsBusy before the
        /// reload sets it again.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEditTemplate))]
        private async Task DeleteTemplateAsync(PrescriptionTemplateRow? row)
        {
            var target = row ?? SelectedTemplate;
            if (target == null) return;

            try
            {
                IsBusy = true;
                ErrorKey = null;
                await _prescriptions.DeactivateTemplateAsync(target.Id);
                LogTemplateDeactivated(target.Id);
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

            await LoadTemplatesAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoPreviousMedicationPage))]
        private async Task PreviousMedicationPageAsync()
        {
            MedicationPage--;
            await LoadMedicationsAsync();
        }

        [RelayCommand(CanExecute = nameof(CanGoNextMedicationPage))]
        private async Task NextMedicationPageAsync()
        {
            MedicationPage++;
            await LoadMedicationsAsync();
        }

        /// <summary>
        /// CanDeactivateMedication also requires the target to be active, so an inactive row shown
        /// through IncludeInactiveMedications cannot be deactivated again.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeactivateMedication))]
        private async Task DeactivateMedicationAsync(MedicationRow? row)
        {
            var target = row ?? SelectedMedication;
            if (target == null) return;

            try
            {
                IsBusy = true;
                ErrorKey = null;
                await _prescriptions.DeactivateMedicationAsync(target.Id);
                LogMedicationDeactivated(target.Id);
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

            await LoadMedicationsAsync();
        }

        /// <summary>
        /// Reloads only the active tab, even if it is already in the loaded set.
        /// </summary>
        [RelayCommand]
        private Task RefreshAsync() => LoadTabAsync(SelectedTabIndex);

        private bool CanEditTemplate(PrescriptionTemplateRow? row) =>
            CanWrite && (row ?? SelectedTemplate) != null;

        private bool CanDeactivateMedication(MedicationRow? row)
        {
            var target = row ?? SelectedMedication;
            return CanWrite && target != null && target.IsActive;
        }

        /// <summary>
        /// Requiring !IsBusy blocks a second page change while a load is still running.
        /// </summary>
        private bool CanGoPreviousPrescriptionPage() => HasPreviousPrescriptionPage && !IsBusy;
        private bool CanGoNextPrescriptionPage() => HasNextPrescriptionPage && !IsBusy;
        private bool CanGoPreviousMedicationPage() => HasPreviousMedicationPage && !IsBusy;
        private bool CanGoNextMedicationPage() => HasNextMedicationPage && !IsBusy;

        /// <summary>
        /// Stopping the timer makes it fire once per pause in typing. The new query changes the
        /// result set, so paging restarts at page 1.
        /// </summary>
        private void OnPrescriptionSearchTick(object? sender, EventArgs e)
        {
            _prescriptionSearchTimer.Stop();
            PrescriptionPage = 1;
            _ = LoadPrescriptionsAsync();
        }

        private void OnMedicationSearchTick(object? sender, EventArgs e)
        {
            _medicationSearchTimer.Stop();
            MedicationPage = 1;
            _ = LoadMedicationsAsync();
        }

        /// <summary>
        /// The saved DTO is not used; the whole template list is fetched again.
        /// </summary>
        private void OnTemplateSaved(object? sender, PrescriptionTemplateDto template) => _ = LoadTemplatesAsync();

        private void OnMedicationSaved(object? sender, MedicationDto medication) => _ = LoadMedicationsAsync();

        private void OnSelfPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(IsBusy) or nameof(HasPreviousPrescriptionPage)
                or nameof(HasNextPrescriptionPage) or nameof(HasPreviousMedicationPage)
                or nameof(HasNextMedicationPage))
            {
                PreviousPrescriptionPageCommand.NotifyCanExecuteChanged();
                NextPrescriptionPageCommand.NotifyCanExecuteChanged();
                PreviousMedicationPageCommand.NotifyCanExecuteChanged();
                NextMedicationPageCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// The returned task is discarded; only the first visit to a tab triggers a load.
        /// </summary>
        partial void OnSelectedTabIndexChanged(int value) => EnsureTabLoadedAsync(value);

        /// <summary>
        /// Each keystroke restarts the countdown, so only a 300 ms pause fires the tick. Typing
        /// "amox" with keys 100 ms apart gives a single search, 300 ms after the "x".
        /// </summary>
        partial void OnPrescriptionSearchTextChanged(string value)
        {
            _prescriptionSearchTimer.Stop();
            _prescriptionSearchTimer.Start();
        }

        partial void OnMedicationSearchTextChanged(string value)
        {
            _medicationSearchTimer.Stop();
            _medicationSearchTimer.Start();
        }

        partial void OnIncludeInactiveMedicationsChanged(bool value)
        {
            MedicationPage = 1;
            _ = LoadMedicationsAsync();
        }

        /// <summary>
        /// HashSet.Add returns false for a tab already present. The tab is marked before its load
        /// finishes, so a failed first load still counts as loaded and is retried only by Refresh
        /// or a language change.
        /// </summary>
        private Task EnsureTabLoadedAsync(int tabIndex)
        {
            if (!_loadedTabs.Add(tabIndex)) return Task.CompletedTask;
            return LoadTabAsync(tabIndex);
        }

        private Task LoadTabAsync(int tabIndex) => tabIndex switch
        {
            TemplatesTabIndex => LoadTemplatesAsync(),
            MedicationsTabIndex => LoadMedicationsAsync(),
            _ => LoadPrescriptionsAsync(),
        };

        /// <summary>
        /// ToList takes a snapshot because a tab switch during an await can add to the set, and
        /// changing a HashSet while enumerating it throws. The tabs reload one after another.
        /// </summary>
        private async Task ReloadLoadedTabsAsync()
        {
            foreach (var tab in _loadedTabs.ToList()) await LoadTabAsync(tab);
        }

        private async Task LoadPrescriptionsAsync()
        {
            try
            {
                IsBusy = true;
                ErrorKey = null;
                // A blank or whitespace-only search is sent as null rather than as an empty
                // string.
                var query = PrescriptionSearchText.Trim();

                var result = await _prescriptions.SearchPrescriptionsAsync(
                    patientId: null,
                    query: query.Length == 0 ? null : query,
                    page: PrescriptionPage,
                    pageSize: PageSize);

                // The Id is captured before Clear. After the rebuild, the row with the same Id is
                // selected again, or the selection becomes null if that row is not on this page.
                var selectedId = SelectedPrescription?.Id;
                Prescriptions.Clear();
                foreach (var item in result.Items) Prescriptions.Add(ToRow(item));

                // Setting SelectedPrescription here also raises its change notification after the
                // rebuild.
                SelectedPrescription = Prescriptions.FirstOrDefault(row => row.Id == selectedId);
                IsPrescriptionListEmpty = Prescriptions.Count == 0;
                ApplyPrescriptionPaging(result.TotalCount);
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
        }

        private async Task LoadTemplatesAsync()
        {
            try
            {
                IsBusy = true;
                ErrorKey = null;
                var items = await _prescriptions.GetTemplatesAsync();

                // Templates are not paged: the API returns the full list in one call.
                var selectedId = SelectedTemplate?.Id;
                Templates.Clear();
                foreach (var item in items)
                    Templates.Add(new PrescriptionTemplateRow(item.Id, item.Name, PrescriptionTextFormatter.FormatCount(item.LineCount)));

                SelectedTemplate = Templates.FirstOrDefault(row => row.Id == selectedId);
                IsTemplateListEmpty = Templates.Count == 0;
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
        }

        private async Task LoadMedicationsAsync()
        {
            try
            {
                IsBusy = true;
                ErrorKey = null;
                var query = MedicationSearchText.Trim();

                var result = await _prescriptions.GetMedicationCatalogAsync(
                    query: query.Length == 0 ? null : query,
                    includeInactive: IncludeInactiveMedications,
                    page: MedicationPage,
                    pageSize: PageSize);

                // Same selection restore as the prescriptions list, keyed on the medication Id.
                var selectedId = SelectedMedication?.Id;
                Medications.Clear();
                foreach (var item in result.Items) Medications.Add(ToRow(item));

                SelectedMedication = Medications.FirstOrDefault(row => row.Id == selectedId);
                IsMedicationListEmpty = Medications.Count == 0;
                // The total count from the server drives the page flags and the count text.
                ApplyMedicationPaging(result.TotalCount);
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
        }

        private void ApplyPrescriptionPaging(int totalCount)
        {
            // Ceiling division: with 120 results and PageSize 50, (120 + 49) / 50 = 3 pages, so
            // page 3 has no next page. Zero or a negative total counts as one page, so on page 1
            // both flags are false.
            var totalPages = totalCount <= 0 ? 1 : (totalCount + PageSize - 1) / PageSize;
            HasPreviousPrescriptionPage = PrescriptionPage > 1;
            HasNextPrescriptionPage = PrescriptionPage < totalPages;
            // The count text shows the total across all pages, not the number of rows on the
            // current page.
            PrescriptionCountText = _localization.GetFormattedString(
                "Prescriptions_List_Count", PrescriptionTextFormatter.FormatCount(totalCount));
        }

        private void ApplyMedicationPaging(int totalCount)
        {
            var totalPages = totalCount <= 0 ? 1 : (totalCount + PageSize - 1) / PageSize;
            HasPreviousMedicationPage = MedicationPage > 1;
            HasNextMedicationPage = MedicationPage < totalPages;
            MedicationCountText = _localization.GetFormattedString(
                "Prescriptions_Medications_Count", PrescriptionTextFormatter.FormatCount(totalCount));
        }

        /// <summary>
        /// Turns a list item into a display row with preformatted date, line count and localized
        /// strings. Language.Ar gets the Arabic label and every other value gets the French one;
        /// the status reads printed or issued from IsPrinted.
        /// </summary>
        private PrescriptionListRow ToRow(PrescriptionListItemDto item) => new(
            item.Id,
            item.Number,
            item.PatientId,
            item.PatientFullName,
            item.PractitionerName,
            PrescriptionTextFormatter.FormatDate(item.IssuedDate),
            _localization.GetString(item.Language == Language.Ar ? "Common_LanguageArabic" : "Common_LanguageFrench"),
            PrescriptionTextFormatter.FormatCount(item.LineCount),
            _localization.GetString(item.IsPrinted ? "Prescriptions_List_StatusPrinted" : "Prescriptions_List_StatusIssued"),
            item.IsPrinted);

        /// <summary>
        /// A null, empty or whitespace allergy family is shown as the localized no-value text
        /// instead of a blank cell.
        /// </summary>
        private MedicationRow ToRow(MedicationDto medication) => new(
            medication.Id,
            medication.CommercialName,
            medication.Inn,
            medication.Form,
            medication.Strength,
            string.IsNullOrWhiteSpace(medication.AllergyFamily)
                ? _localization.GetString("Common_NoValue")
                : medication.AllergyFamily,
            medication.IsCustom,
            medication.IsActive);

        /// <summary>
        /// The logging source generator fills in these partial methods from the attribute
        /// templates.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Information, Message = "Ordonnance type {TemplateId} desactivee (RG-M04-019)")]
        private partial void LogTemplateDeactivated(int templateId);

        [LoggerMessage(Level = LogLevel.Information, Message = "Medicament {MedicationId} retire du referentiel (RG-M04-008)")]
        private partial void LogMedicationDeactivated(int medicationId);

        /// <summary>
        /// Logged as a warning with the HTTP status and error code each time an ApiException is
        /// caught.
        /// </summary>
        [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API ordonnances en echec ({StatusCode}, {ErrorCode})")]
        private partial void LogApiCallFailed(int statusCode, string errorCode);
    }
}
