using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// Debiteurs (BR-068 a BR-071) : liste et agee des soldes dus, avec filtre
/// par tranche, saisie d'encaissement en place, releve debiteur (F-19) par
/// imprimante et relance SMS informative.
/// </summary>
/// <remarks>
/// <para>
/// La liste est rechargee a chaque encaissement notifie par le temps reel
/// ainsi qu'au retablissement de la liaison, pour rattraper les changements
/// survenus pendant la coupure.
/// </para>
/// <para>
/// Le releve debiteur est un document a emission : l'operateur choisit
/// l'imprimante sur l'ecran de previsualisation (F-26) puis doit confirmer
/// l'impression, conformement a C5 interdit l'impression automatique.
/// </para>
/// </remarks>
public sealed partial class DebtorsViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<PaymentRecorded>,
    IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Gabarit de relance informative des debiteurs ; le contenu est fige
    /// serveur depuis le solde reellement du.
    /// </summary>
    private const string DebtReminderTemplate = "DEBT_REMINDER";

    /// <summary>Module SMS (matrice F-34) soumis au droit explicite.</summary>
    private const string SmsModule = "M13";

    private readonly IPaymentsApiClient _payments;
    private readonly ISmsApiClient _sms;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<DebtorsViewModel> _logger;
    private IReadOnlyList<DebtorRow> _loaded = [];

    // Garde de chargement : un rechargement demande par le temps reel pendant
    // un chargement en cours est differe (pas perdu) au lieu d'etre ignore.
    private bool _isLoadInFlight;
    private bool _isLoadQueued;

    /// <param name="collectDialog">
    /// Dialogue d'encaissement depuis la ligne (BR-068), partage via DI.
    /// </param>
    /// <param name="printPreview">
    /// Previsualisation d'impression (F-26) pour le releve debiteur.
    /// </param>
    /// <param name="sms">
    /// Service SMS (F-34) pour la relance informative ; seuls les operateurs
    /// titulaires du module SMS ont la commande active.
    /// </param>
    /// <param name="navigation">
    /// Navigation partagee (F-05) pour ouvrir le dossier depuis une ligne.
    /// </param>
    public DebtorsViewModel(
        IPaymentsApiClient payments,
        ISmsApiClient sms,
        IPatientNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        CollectPaymentViewModel collectDialog,
        PrintPreviewViewModel printPreview,
        IMessenger messenger,
        ILogger<DebtorsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(collectDialog);
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(messenger);
        _payments = payments;
        _sms = sms;
        _navigation = navigation;
        _localization = localization;
        _logger = logger;
        CollectDialog = collectDialog;
        PrintPreview = printPreview;

        Buckets = new ObservableCollection<DebtorBucketOption>(
            DebtorBucketOption.CreateDefaults(_localization));
        // Read once at construction: only ReadWrite enables the command, and a later change of the
        // access level is not reflected here.
        CanSendSms = session.GetAccessLevel(SmsModule)
            == SelvoMex.Domain.Enums.AccessLevel.ReadWrite;
        // Called before any load, Debtors is empty here, so the count and the footer show zero
        // instead of staying blank.
        ApplyFooter();
        messenger.Register<LanguageChangedMessage>(this);
        messenger.Register<PaymentRecorded>(this);
        messenger.Register<RealtimeReconnectedMessage>(this);
    }

    /// <summary>Dialogue d'encaissement effectue depuis la ligne (BR-068).</summary>
    public CollectPaymentViewModel CollectDialog { get; }

    /// <summary>Previsualisation d'impression (F-26) pour le releve debiteur.</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Cases de choix par tranche d'anciennete.</summary>
    public ObservableCollection<DebtorBucketOption> Buckets { get; }

    /// <inheritdoc />
    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <inheritdoc />
    protected override void OnErrorKeyUpdated()
        => ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <inheritdoc />
    public void Receive(LanguageChangedMessage message)
    {
        foreach (var option in Buckets)
        {
            option.ApplyLabels(_localization);
        }

        // Relabel the full loaded list, not just the visible rows. The rows shown are the same
        // instances, and rows hidden by the search must already carry the new language when they
        // reappear.
        foreach (var row in _loaded)
        {
            row.ApplyLabels(_localization);
        }

        ApplyFooter();
        // The current error message is translated again into the new language.
        OnErrorKeyUpdated();
    }

    /// <summary>
    /// Encaissement enregistré au Poste 1 : la liste agée est rechargée pour
    /// retirer la ligne soldée sans saisie (BR-068, D2 C1 diffusion).
    /// </summary>
    /// <param name="message">Événement porté par le bus temps réel (F-04).</param>
    public void Receive(PaymentRecorded message) => ReloadFromRealtime();

    /// <summary>
    /// Lien temps réel rétabli : rechargement pour rattraper tout changement
    /// survenu pendant la coupure (BR-068, D2 C1 diffusion).
    /// </summary>
    /// <param name="message">Signal issu du service de liaison (F-04).</param>
    public void Receive(RealtimeReconnectedMessage message) => ReloadFromRealtime();

    /// <summary>Charge et structure la liste agée (BR-069xx).</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Une rafale de notifications (Poste 1 : un paiement peut en declencher
        // plusieurs events, plus la reconnexion SignalR) relance LoadAsync :
        // la requete en vol gagne, les suivantes sont differees a la fin.
        if (_isLoadInFlight)
        {
            // A flag, not a counter, so any number of notifications that arrive during one load
            // lead to just one extra reload afterwards.
            _isLoadQueued = true;
            return;
        }

        try
        {
            // This flag is set inside the try so that the finally block always clears it, even on
            // an exception that is not caught here. If it stayed set, every later load would only
            // queue and never run.
            _isLoadInFlight = true;
            IsBusy = true;
            // Clear any earlier error before the call, so a successful retry removes the banner.
            ErrorKey = null;
            // If no bucket is checked, null is passed and the request carries no bucket.
            var selectedBucket = Buckets.FirstOrDefault(option => option.IsSelected)?.Bucket;
            var query = await _payments.GetDebtorsAsync(selectedBucket);
            // Oldest debt comes first, and a larger balance breaks ties. For two rows both 90 days
            // old, 12000 cts sorts before 5000 cts.
            _loaded =
                [.. query.Items
                    .OrderByDescending(row => row.AgeDays)
                    .ThenByDescending(row => row.OutstandingBalanceCts)
                    .Select(row => new DebtorRow(row, _localization))];
            // The current search term is applied again to the fresh list, and the selection is
            // kept if its row is still shown.
            ApplyFilter();
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            // Reset in the finally block so the busy state never stays on after a failed call.
            IsBusy = false;
            _isLoadInFlight = false;
        }

        // Rechargement demande pendant ce chargement : execute en un seul coup
        // (les notifications d'une meme rafale sont regroupees) une fois libre.
        if (_isLoadQueued)
        {
            // Clear the flag before the nested call. Otherwise the nested load would find it still
            // set when it ends and reload again without end. Notifications that arrive during the
            // nested load set it afresh.
            _isLoadQueued = false;
            // This runs after the finally block, so the in-flight flag is already false. Called
            // earlier, the nested load would only queue itself and return.
            await LoadAsync();
        }
    }

    /// <summary>Filtre la liste par tranche d'anciennete.</summary>
    /// <param name="bucket">Tranche cochee dans la barre d'outils.</param>
    [RelayCommand]
    private async Task SetBucketFilterAsync(DebtorBucketOption bucket)
    {
        // Clicking the bucket already checked does not reload. Because a click never unchecks, at
        // most one bucket stays selected.
        if (bucket is null || bucket.IsSelected)
        {
            return;
        }

        foreach (var option in Buckets)
        {
            // Exclusive selection: exactly the clicked instance ends up checked.
            option.IsSelected = option == bucket;
        }

        await LoadAsync();
    }

    /// <summary>Encaisse le solde dû depuis une ligne (BR-068, CA-02).</summary>
    /// <param name="row">Ligne choisie ; la ligne sélectionnée à défaut.</param>
    [RelayCommand]
    private async Task CollectAsync(DebtorRow? row)
    {
        // The row passed by the context menu takes precedence over the list selection.
        var target = row ?? SelectedDebtor;
        if (target is null)
        {
            return;
        }

        // Reload only when the dialog reports true. A cancelled dialog leaves the list as it is.
        if (await CollectDialog.OpenAsync(target.PatientId, target.FullName))
        {
            await LoadAsync();
        }
    }

    /// <summary>Ouvre le dossier du débiteur retenu (BR-026 module Patients).</summary>
    /// <param name="row">Ligne visée par le menu ; la ligne sélectionnée à défaut.</param>
    [RelayCommand]
    private void OpenPatientFile(DebtorRow? row)
    {
        // The row passed by the menu wins. With neither a row nor a selection, nothing opens.
        var target = row ?? SelectedDebtor;
        if (target is not null)
        {
            _navigation.ShowPatient(target.PatientId);
        }
    }

    /// <summary>Imprime le releve debiteur du dossier selectionne (F-19) :
    /// l'ecran de previsualisation (F-26) s'ouvre, l'operateur choisit
    /// l'imprimante puis imprime depuis le panneau.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintStatement))]
    private async Task PrintStatementAsync()
    {
        // The command can still be invoked with no selection, so this guard keeps the call from
        // running without a target.
        if (SelectedDebtor is not { } target)
        {
            return;
        }

        LogStatementRequested(target.PatientId);
        await PrintPreview.OpenForEmissionAsync(DocumentType.DebtorStatement, target.PatientId);
    }

    private bool CanPrintStatement() => SelectedDebtor is not null;

    /// <summary>Relance informative : gabarit <c>DEBT_REMINDER</c> sur le solde dû,
    /// recalculé serveur (F-34) ; l'envoi est mis en file.</summary>
    [RelayCommand(CanExecute = nameof(CanSendSms))]
    private async Task SendSmsAsync()
    {
        // Same guard as printing, because the SMS command's CanExecute depends only on the access
        // right, not on the selection.
        if (SelectedDebtor is not { } target)
        {
            return;
        }

        // Le resultat de la mise en file est affiche par le ViewModel
        // (texte localise), pas par un dialogue.
        SmsResultText = null;
        // Clear the previous outcome and error so that a stale message is not shown next to the
        // new result.
        ErrorKey = null;
        try
        {
            await _sms.QueueAsync(new QueueSmsRequest(
                target.PatientId, PhoneNumber: string.Empty, DebtReminderTemplate, Body: string.Empty, Language: null));
            SmsResultText = _localization.GetString("Sms_Dialog_Queued");
            LogSmsQueued(target.PatientId);
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogSmsRefused(target.PatientId, ex.ErrorCode);
        }
    }

    /// <summary>Debiteurs affiches apres la recherche locale (par nom).</summary>
    [ObservableProperty]
    private ObservableCollection<DebtorRow> debtors = [];

    /// <summary>Debiteur selectionne dans la liste affichee.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PrintStatementCommand))]
    private DebtorRow? selectedDebtor;

    /// <summary>True lorsque le droit de relance SMS (F-34) est détenu : la
    /// commande est désactivée sinon, sans interroger le serveur.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendSmsCommand))]
    private bool canSendSms;

    /// <summary>Terme de recherche locale par nom patient (sans appel au serveur).</summary>
    [ObservableProperty]
    private string searchText = string.Empty;

    /// <summary>Reevalue les debiteurs filtres lorsque le terme de recherche change.</summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>Libelle de pied de liste (nombre et solde total des debiteurs affiches).</summary>
    [ObservableProperty]
    private string footerText = string.Empty;

    /// <summary>Nombre de debiteurs affiches, formate pour l'en-tete de la carte.</summary>
    [ObservableProperty]
    private string countText = string.Empty;

    /// <summary>True lorsque la liste affichee est vide : panneau d'etat vide plein ecran.</summary>
    [ObservableProperty]
    private bool isEmpty = true;

    /// <summary>Dernier resultat hors erreur (relance SMS mise en file).</summary>
    [ObservableProperty]
    private string? smsResultText;

    /// <summary>Message d'erreur localise du dernier appel en echec, affiche dans le bandeau d'erreur.</summary>
    [ObservableProperty]
    private string? errorText;

    /// <summary>Recharge la liste agee sur notification temps reel.</summary>
    private void ReloadFromRealtime() => LoadCommand.Execute(null);

    /// <summary>
    /// Applique la recherche locale par nom a la liste chargee et conserve
    /// la selection si la ligne reste affichee.
    /// </summary>
    private void ApplyFilter()
    {
        // A term of only spaces counts as empty and shows the whole loaded list.
        var term = SearchText.Trim();
        var selectedId = SelectedDebtor?.PatientId;
        // Le nom complet (casse mixte, accents) impose la comparaison
        // culturelle insensible a la casse.
        var filtered = term.Length == 0
            ? _loaded
            : [.. _loaded.Where(row =>
                row.FullName.Contains(term, StringComparison.CurrentCultureIgnoreCase))];
        // The collection is replaced rather than edited in place, which raises a single property
        // change for the whole list.
        Debtors = new ObservableCollection<DebtorRow>(filtered);
        // The selection becomes null when nothing was selected or when the row is filtered out.
        // The notification then disables the statement command.
        SelectedDebtor = Debtors.FirstOrDefault(row => row.PatientId == selectedId);
        IsEmpty = Debtors.Count == 0;
        ApplyFooter();
    }

    /// <summary>
    /// Compose le nombre et le libelle de pied des debiteurs affiches.
    /// </summary>
    private void ApplyFooter()
    {
        var count = Debtors.Count;
        // Only rows still shown after the name search are summed, so the footer totals the
        // filtered subset, in cents.
        var total = Debtors.Sum(row => row.OutstandingBalanceCts);
        CountText = _localization.GetFormattedString(
            "Payments_Debtors_Count", count.ToString("N0", CultureInfo.CurrentCulture));
        FooterText = _localization.GetFormattedString(
            "Payments_Debtors_Footer",
            count.ToString("N0", CultureInfo.CurrentCulture),
            PaymentText.FormatAmountDa(_localization, total));
    }

    [LoggerMessage(EventId = 5611, Level = LogLevel.Warning,
        Message = "Appel API de la liste des debiteurs en echec : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5612, Level = LogLevel.Information,
        Message = "Releve debiteur demande pour le dossier {PatientId}.")]
    private partial void LogStatementRequested(int patientId);

    [LoggerMessage(EventId = 5613, Level = LogLevel.Information,
        Message = "Relance SMS mise en file pour le dossier {PatientId}.")]
    private partial void LogSmsQueued(int patientId);

    [LoggerMessage(EventId = 5614, Level = LogLevel.Warning,
        Message = "Relance SMS refusee pour le dossier {PatientId} ({ErrorCode}).")]
    private partial void LogSmsRefused(int patientId, string errorCode);
}
