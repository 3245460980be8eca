/*
 * Drives the modal dialog that records a patient payment, keeping every amount as a count of cents
 * in a long. OpenAsync resets state, opens the dialog and loads the receivable, then returns a
 * task that completes only when Close runs: true after a recorded payment, false on cancel. Every
 * edit to a line or to the discount text goes through Recompute. Recompute refreshes the
 * after-payment text and the input error, and re-evaluates CanCollect. CollectAsync builds a
 * request and records it, optionally emits and prints a ticket, then closes and shows a toast that
 * a dispatcher timer hides. A language-change message re-applies every localized text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Printing;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// Dialogue modal d'encaissement d'un dossier patient (F-11, AC §3.6; <c>R-PA-04</c> paiement
/// en plusieurs modes). Il rassemble <c>R-PA-01</c>/<c>R-PA-02</c> (remise), <c>R-PA-03</c>
/// (e-ticket) et <c>R-PA-04</c> (ventilation) en un seul enregistrement atomique : une ou
/// plusieurs lignes, chacune mode + montant saisis par l'utilisateur, aucun mode preselectionne
/// (CQ-04) ; les lignes sont additionnees, jamais partagees (AC §3.6, la somme = le montant
/// encaisse). Le montant de chaque ligne est saisi ligne par ligne (AC §3.6) ; la remise, elle,
/// reste une ligne unique du bas du dialogue, bornee a l'echeance non echue, reservee
/// Admin/Cabinet (R-PA-01/R-PA-02) ; l'impression de l'e-ticket est proposee par une case a
/// cocher, activee par defaut. Retour visuel continu, jamais de popup MessageBox (R §6).
/// <c>R-PA-01</c>-<c>04</c>, <c>R-ME-01</c>, <c>R-MS-01</c>, <c>R-CF-03</c>.
/// </summary>
public sealed partial class CollectPaymentViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Localization error keys. The first four are input-validation keys and are also listed in
    /// InputErrorKeys, so ApplyInputError can clear only the errors that validation itself set.
    /// </summary>
    private const string AmountNotPositiveKey = "ERR_M06_01";
    private const string AmountExceedsBalanceKey = "ERR_M06_02";
    private const string DiscountForbiddenKey = "ERR_M06_03";
    private const string DiscountExceedsDueKey = "ERR_M06_04";
    private const string PrintFailedKey = "ERR_M05_01";
    /// <summary>
    /// The toast hides itself after this many seconds unless it is dismissed first; showing it
    /// again restarts the full delay.
    /// </summary>
    private const int ToastSeconds = 5;
    /// <summary>
    /// Keys that ApplyInputError may clear once input becomes valid; any other key, such as one
    /// returned by the server, stays displayed.
    /// </summary>
    private static readonly string[] InputErrorKeys =
    [
        AmountNotPositiveKey,
        AmountExceedsBalanceKey,
        DiscountForbiddenKey,
        DiscountExceedsDueKey,
    ];
    private readonly IPaymentsApiClient _payments;
    private readonly IDocumentsApiClient _documents;
    private readonly ISettingsApiClient _cabinetSettings;
    private readonly IDocumentPreviewRenderer _renderer;
    private readonly IDocumentPrintService _printer;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;
    private readonly ILogger<CollectPaymentViewModel> _logger;
    private readonly DispatcherTimer _toastTimer;
    /// <summary>
    /// Completion of the pending OpenAsync call, created for each opening and resolved then cleared
    /// by Close, so a second Close finds nothing to complete.
    /// </summary>
    private TaskCompletionSource<bool>? _completion;
    private int _patientId;
    private string? _patientName;
    /// <summary>
    /// Outstanding balance in cents from the last loaded receivable. It stays zero after Reset if
    /// loading fails; no line is appended then, so Lines stays empty and CanCollect returns false.
    /// </summary>
    private long _outstandingCts;
    private InstallmentRowDto? _proposedInstallment;
    /// <summary>
    /// Kept beside ErrorKey so a language change can resolve the same message again with the same
    /// argument.
    /// </summary>
    private string? _errorArgument;
    /// <summary>
    /// Logo bytes fetched on the first print and reused afterwards; Reset does not clear them. If
    /// the fetch fails the field stays null, so the next print tries again.
    /// </summary>
    private byte[]? _logo;
    /// <summary>
    /// Never reset, so each PaymentLineEntry receives a distinct string, such as PaymentMethod1 or
    /// PaymentMethod2, even across openings.
    /// </summary>
    private int _lineSequence;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisibleOnScreen))]
    private bool isOpen;

    [ObservableProperty]
    private string titleText = string.Empty;

    [ObservableProperty]
    private string outstandingText = string.Empty;

    [ObservableProperty]
    private ReceivableStatus status = ReceivableStatus.Open;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private bool hasProposedInstallment;

    [ObservableProperty]
    private string proposedInstallmentText = string.Empty;

    [ObservableProperty]
    private bool canApplyDiscount;

    [ObservableProperty]
    private string discountText = string.Empty;

    /// <summary>
    /// Printing is on by default, and Reset restores this default on each opening.
    /// </summary>
    [ObservableProperty]
    private bool shouldPrintTicket = true;

    [ObservableProperty]
    private string afterPaymentText = string.Empty;

    /// <summary>
    /// True when the loaded balance is zero or negative; it blocks CanCollect even when the lines
    /// are valid.
    /// </summary>
    [ObservableProperty]
    private bool hasNoBalance;

    [ObservableProperty]
    private string? errorText;

    [ObservableProperty]
    private string toastText = string.Empty;

    [ObservableProperty]
    private bool isToastError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisibleOnScreen))]
    private bool isToastVisible;

    public CollectPaymentViewModel(
        IPaymentsApiClient payments,
        IDocumentsApiClient documents,
        ISettingsApiClient cabinetSettings,
        IDocumentPreviewRenderer renderer,
        IDocumentPrintService printer,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<CollectPaymentViewModel> logger)
    {
        // Only the messenger is checked, because it is used right here; the other dependencies are
        // stored as given.
        ArgumentNullException.ThrowIfNull(messenger);

        _payments = payments;
        _documents = documents;
        _cabinetSettings = cabinetSettings;
        _renderer = renderer;
        _printer = printer;
        _session = session;
        _localization = localization;
        _logger = logger;
        // DispatcherTimer raises Tick on the dispatcher thread, so OnToastTick can change bound
        // properties directly.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
        _toastTimer.Tick += OnToastTick;

        // The static lambda captures nothing and forwards each message to the recipient passed as
        // r.
        messenger.Register<CollectPaymentViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Les lignes du versement en cours (AC §3.6) : jamais vide apres <see cref="OpenAsync"/> ;
    /// chaque montant est saisi/corrige ligne par ligne. Suppression autorisee au-dela de la
    /// premiere ligne.
    /// </summary>
    public ObservableCollection<PaymentLineEntry> Lines { get; } = new();

    /// <summary>Vrai tant que le dialogue ou son toast est affiche.</summary>
    public bool IsVisibleOnScreen => IsOpen || IsToastVisible;

    /// <summary>
    /// Chaque ligne peut etre retiree des qu'il en existe plusieurs ; la derniere, jamais : le
    /// versement demande au moins une ligne (AC §3.6).
    /// </summary>
    public bool CanRemoveLine => Lines.Count > 1;

    /// <summary>
    /// Ouvre le dialogue pour le dossier <paramref name="patientId"/> et attend l'issue de
    /// l'encaissement : <c>true</c> une fois le versement enregistre ; <c>false</c> si
    /// l'utilisateur annule.
    /// </summary>
    public async Task<bool> OpenAsync(int patientId, string? patientName = null)
    {
        // Reset must run before the new patient name is stored, because it clears _patientName.
        Reset();
        _patientId = patientId;
        _patientName = patientName;

        // Continuations run asynchronously, so the caller awaiting OpenAsync does not resume
        // inside Close. In CollectAsync that lets ShowToast finish first.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _completion = completion;
        // Discount permission comes from the current user's role; with no user it is false.
        CanApplyDiscount = _session.CurrentUser?.Role is UserRole.Admin or UserRole.Doctor;
        ApplyTitle();
        IsOpen = true;

        // LoadAsync catches API errors, so on failure the dialog stays open with the error shown,
        // and the returned task still waits for Close.
        await LoadAsync();

        return await completion.Task;
    }

    /// <summary>
    /// Called from SetError and after a language change, so ErrorText always matches the current
    /// key, argument and language.
    /// </summary>
    protected override void OnErrorKeyUpdated() => ErrorText = PaymentText.ResolveError(_localization, ErrorKey, _errorArgument);

    public void Receive(LanguageChangedMessage message)
    {
        // Order matters: line labels, then title and receivable texts, then Recompute rebuilds the
        // after-payment text, then the error text is resolved again.
        foreach (var line in Lines)
        {
            line.ApplyLabels(_localization);
        }

        ApplyTitle();
        ApplyReceivableTexts();
        Recompute();
        OnErrorKeyUpdated();
    }

    partial void OnIsOpenChanged(bool value) => OnPropertyChanged(nameof(IsVisibleOnScreen));

    /// <summary>
    /// Each discount edit immediately revalidates the input and refreshes the collect command.
    /// </summary>
    partial void OnDiscountTextChanged(string value) => Recompute();

    /// <summary>Ajoute une ligne de versement vierge (AC §3.6) : mode encore non choisi (CQ-04),
    /// montant vide a saisir.</summary>
    [RelayCommand]
    private void AddLine()
    {
        // A null amount leaves the new line empty; Recompute then re-evaluates the after-payment
        // text and CanCollect with that line included.
        AppendLine(amountCts: null);
        Recompute();
    }

    [RelayCommand]
    private void RemoveLine(PaymentLineEntry? line)
    {
        // Ignores null and keeps at least one line, matching CanRemoveLine.
        if (line is null || Lines.Count <= 1)
        {
            return;
        }

        // Unsubscribing first stops a removed entry from still triggering Recompute.
        line.Changed -= OnLineChanged;
        Lines.Remove(line);
        RefreshLineRemovability();
        Recompute();
    }

    [RelayCommand(CanExecute = nameof(CanCollect))]
    private async Task CollectAsync()
    {
        // TryBuildRequest sets its own error key where one applies; an unreadable discount returns
        // false without one.
        if (!TryBuildRequest(out var request))
        {
            return;
        }

        RecordPaymentResultDto result;
        try
        {
            // Busy disables the command during the call; the finally block re-enables it on
            // success and failure alike.
            SetBusy(true);
            SetError(null);
            result = await _payments.RecordPaymentAsync(request);
        }
        catch (ApiException exception)
        {
            // Only ApiException is handled: the server error is shown and the dialog stays open so
            // the user can retry.
            SetErrorFrom(exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            SetBusy(false);
        }

        LogPaymentRecorded(_patientId, request.Lines.Count, result.OutstandingBalanceCts);

        // L'encaissement reste valide meme si l'e-ticket n'est pas imprimable : l'impression
        // suit, elle ne conditionne pas (Purple Book §E, DEC-052 D5). L'e-ticket n'est pas un
        // document medical soumis au plafond R-PR-06.
        string? printFailureKey = ShouldPrintTicket && result.PaymentIds.Count > 0
            ? await TryPrintTicketAsync(result.PaymentIds[0])
            : null;

        // Close must come before ShowToast, because Close hides the toast and stops the timer; the
        // other order would hide the new toast at once.
        Close(true);
        ShowToast(result.OutstandingBalanceCts, printFailureKey);
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    [RelayCommand]
    private void DismissToast()
    {
        _toastTimer.Stop();
        IsToastVisible = false;
        ToastText = string.Empty;
        IsToastError = false;
    }

    /// <summary>
    /// Runs the tick handler directly, without waiting for the timer interval.
    /// </summary>
    internal void RaiseToastTick() => OnToastTick(this, EventArgs.Empty);

    private void OnToastTick(object? sender, EventArgs e) => DismissToast();

    private void OnLineChanged(object? sender, EventArgs e) => Recompute();

    /// <summary>
    /// Charge le dossier : encours, echeancier non echu et cet. La ligne de versement
    /// preremplie prend le premier echeancier non echu (DEC-033 D4) plafonne a l'encours.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            SetBusy(true);
            SetError(null);
            var receivable = await _payments.GetPatientReceivableAsync(_patientId);
            // Any ApiException from the fetch skips ApplyReceivable, leaving the values Reset set.
            ApplyReceivable(receivable);
        }
        catch (ApiException exception)
        {
            SetErrorFrom(exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ApplyReceivable(PatientReceivableDto receivable)
    {
        _outstandingCts = receivable.Summary.OutstandingBalanceCts;
        _proposedInstallment = receivable.ProposedInstallment;
        Status = receivable.Summary.Status;
        HasNoBalance = _outstandingCts <= 0;
        HasProposedInstallment = _proposedInstallment is not null;
        ApplyReceivableTexts();

        // Prefill example: with an outstanding balance of 50000 cents and an installment of 30000
        // the line gets 30000; an installment of 80000 is capped to 50000; with no installment it
        // gets 50000.
        var prefill = _proposedInstallment is null
            ? _outstandingCts
            : Math.Min(_proposedInstallment.AmountCts, _outstandingCts);
        // Clearing first guarantees exactly one line after loading. A zero or negative prefill
        // leaves that line's amount empty.
        ClearLines();
        AppendLine(prefill > 0 ? prefill : null);
        Recompute();
    }

    /// <summary>
    /// The title includes the patient name only when the name is not blank.
    /// </summary>
    private void ApplyTitle() => TitleText = string.IsNullOrWhiteSpace(_patientName)
        ? _localization.GetString("Payments_Collect_Title")
        : _localization.GetFormattedString("Payments_Collect_TitleWithPatient", _patientName);

    private void ApplyReceivableTexts()
    {
        OutstandingText = PaymentText.FormatAmountDa(_localization, _outstandingCts);
        StatusText = PaymentText.FormatStatus(_localization, Status);
        ProposedInstallmentText = _proposedInstallment is null
            ? string.Empty
            : _localization.GetFormattedString(
                "Payments_Collect_ProposedInstallment",
                PaymentText.FormatDate(_localization, _proposedInstallment.DueDate),
                PaymentText.FormatAmountDa(_localization, _proposedInstallment.AmountCts));
    }

    private void AppendLine(long? amountCts)
    {
        // The invariant culture keeps the generated string, for example PaymentMethod3, the same
        // under every UI culture.
        var method = string.Create(
            CultureInfo.InvariantCulture,
            $"{nameof(PaymentMethod)}{++_lineSequence}");
        var line = new PaymentLineEntry(method, _localization, amountCts);
        // Subscribing here means every later edit to the line triggers Recompute.
        line.Changed += OnLineChanged;
        Lines.Add(line);
        RefreshLineRemovability();
    }

    private void ClearLines()
    {
        foreach (var line in Lines)
        {
            line.Changed -= OnLineChanged;
        }

        Lines.Clear();
        // Clear does not go through RefreshLineRemovability, so the binding is notified here.
        OnPropertyChanged(nameof(CanRemoveLine));
    }

    private void RefreshLineRemovability()
    {
        OnPropertyChanged(nameof(CanRemoveLine));
        foreach (var line in Lines)
        {
            // Each entry's own remove flag mirrors the dialog-level rule of more than one line.
            line.CanRemove = Lines.Count > 1;
        }
    }

    private void Recompute()
    {
        // For the preview, an unreadable or negative discount counts as zero; CanCollect rejects
        // it separately.
        var discountCts = TryReadDiscount(out var discount) ? discount : 0L;
        var sum = 0L;
        var hasUnreadableLine = false;
        var hasNonPositiveLine = false;
        // Each line is classed as unreadable, non-positive or valid, and only valid amounts are
        // summed.
        foreach (var line in Lines)
        {
            if (!line.TryGetAmountCts(out var amountCts))
            {
                hasUnreadableLine = true;
            }
            else if (amountCts <= 0)
            {
                hasNonPositiveLine = true;
            }
            else
            {
                sum += amountCts;
            }
        }

        // Example: 50000 outstanding minus a 5000 discount minus lines of 20000 and 10000 leaves
        // 15000. The value can go negative and is shown as computed.
        var afterPaymentCts = _outstandingCts - discountCts - sum;
        AfterPaymentText = _localization.GetFormattedString(
            "Payments_Collect_AfterPayment",
            PaymentText.FormatAmountDa(_localization, afterPaymentCts));

        ApplyInputError(discountCts, sum, hasUnreadableLine, hasNonPositiveLine);
        // CanCollect depends on every value read above, so the command must re-evaluate after each
        // change.
        CollectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Regle la validation de saisie la plus specifique qui s'applique ; une erreur serveur (CQ-10), jamais rebalisee ici.</summary>
    private void ApplyInputError(long discountCts, long linesCts, bool hasUnreadableLine, bool hasNonPositiveLine)
    {
        // Checks run from most to least specific: non-positive line, then discount above the
        // balance, then lines above the balance net of discount. The first match wins.
        if (hasNonPositiveLine)
        {
            SetError(AmountNotPositiveKey);
            return;
        }

        if (discountCts > _outstandingCts)
        {
            SetError(DiscountExceedsDueKey, PaymentText.FormatDinarsArgument(_outstandingCts));
            return;
        }

        // Skipped while any line is unreadable, because the sum would then be partial. Example:
        // 50000 outstanding, 5000 discount and lines totalling 46000 give AmountExceedsBalanceKey
        // with 45000 as the argument.
        if (!hasUnreadableLine && linesCts > _outstandingCts - discountCts)
        {
            SetError(AmountExceedsBalanceKey, PaymentText.FormatDinarsArgument(_outstandingCts - discountCts));
            return;
        }

        // Aucune regle de saisie ne s'applique plus : seule une erreur deja affichee se dissipe ici, pas celle surgie d'un appel serveur.
        if (Array.IndexOf(InputErrorKeys, ErrorKey) >= 0)
        {
            SetError(null);
        }
    }

    private bool CanCollect()
    {
        // Lines is empty when loading failed.
        if (IsBusy || HasNoBalance || Lines.Count == 0)
        {
            return false;
        }

        // An unreadable, negative or over-balance discount disables collection.
        if (!TryReadDiscount(out var discountCts) || discountCts > _outstandingCts)
        {
            return false;
        }

        var sum = 0L;
        foreach (var line in Lines)
        {
            if (!line.TryGetAmountCts(out var amountCts) || amountCts <= 0)
            {
                return false;
            }

            sum += amountCts;
        }

        // Example: with 50000 outstanding and a 5000 discount, the lines may total up to 45000
        // cents.
        return sum <= _outstandingCts - discountCts;
    }

    private bool TryBuildRequest(out RecordPaymentRequest request)
    {
        // A placeholder request is assigned first, so the out parameter is set on every return
        // path.
        request = new RecordPaymentRequest(_patientId, Array.Empty<PaymentLineDto>(), 0);
        if (!TryReadDiscount(out var discountCts))
        {
            return false;
        }

        // The role-based discount permission is enforced only here, at submit time.
        if (discountCts > 0 && !CanApplyDiscount)
        {
            SetError(DiscountForbiddenKey);
            return false;
        }

        var lines = new List<PaymentLineDto>(Lines.Count);
        foreach (var line in Lines)
        {
            if (!line.TryGetAmountCts(out var amountCts) || amountCts <= 0)
            {
                SetError(AmountNotPositiveKey);
                return false;
            }

            // The selected method of each line is passed as is; no choice is checked here.
            lines.Add(new PaymentLineDto(amountCts, line.SelectedMethod));
        }

        request = new RecordPaymentRequest(_patientId, lines, discountCts);
        return true;
    }

    private bool TryReadDiscount(out long discountCts)
    {
        // A blank discount means no discount and counts as valid.
        if (string.IsNullOrWhiteSpace(DiscountText))
        {
            discountCts = 0;
            return true;
        }

        // A discount that parses but is negative is rejected along with unparseable text.
        return PaymentText.TryParseAmountCts(DiscountText, out discountCts) && discountCts >= 0;
    }

    private async Task<string?> TryPrintTicketAsync(int paymentId)
    {
        try
        {
            // The ticket document is emitted for the payment in the current UI language, rendered
            // to PDF with the logo, then sent once to the printer preferred for tickets.
            var emission = await _documents.EmitAsync(
                new DocumentEmissionRequest(DocumentType.PaymentTicket, paymentId, _localization.CurrentLanguage, null));
            await EnsureLogoAsync();
            var pdf = _renderer.RenderPdf(emission.Payload, _logo);
            var printed = await _printer.PrintAsync(
                pdf,
                _printer.GetPreferredPrinter(DocumentType.PaymentTicket),
                copies: 1);
            // When the print returns false the output is not recorded, and PrintFailedKey is
            // returned for the toast.
            if (!printed)
            {
                LogTicketPrintFailed(paymentId, emission.DocumentId);
                return PrintFailedKey;
            }

            // The output is recorded only after a successful print, and its own failure is only
            // logged.
            await RecordTicketOutputAsync(emission.DocumentId);
            LogTicketPrinted(paymentId, emission.DocumentId);
            return null;
        }
        catch (ApiException exception)
        {
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            // An API failure returns the server's error code, which the toast then shows as an
            // error message.
            return exception.ErrorCode;
        }
    }

    private async Task EnsureLogoAsync()
    {
        if (_logo is not null)
        {
            return;
        }

        try
        {
            // When the fetch fails the logo stays null, and RenderPdf receives null.
            _logo = await _cabinetSettings.GetCabinetLogoAsync();
        }
        catch (ApiException exception)
        {
            LogLogoUnavailable(exception.StatusCode);
            _logo = null;
        }
    }

    private async Task RecordTicketOutputAsync(int documentId)
    {
        try
        {
            await _documents.RecordOutputAsync(documentId, DocumentOutputKind.Print);
        }
        catch (ApiException exception)
        {
            // L'impression a deja eu lieu ; l'echec de la sortie tracee n'annule ni ne
            // bloque rien (DEC-030 D2, meme regle R-MD-04 que l'ordonnance).
            LogTicketOutputNotRecorded(exception.StatusCode, exception.ErrorCode);
        }
    }

    private void ShowToast(long outstandingCts, string? failureKey)
    {
        // Any failure key switches the toast to error styling and replaces the balance message.
        IsToastError = failureKey is not null;
        ToastText = failureKey is not null
            ? _localization.GetErrorMessage(failureKey)
            : _localization.GetFormattedString(
                "Payments_Collect_Toast",
                PaymentText.FormatAmountDa(_localization, outstandingCts));
        IsToastVisible = true;
        // Stop followed by Start restarts the full interval even if the toast was already visible.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void SetErrorFrom(ApiException exception) => SetError(exception.ErrorCode, exception.ErrorArgument);

    private void SetError(string? errorKey, string? errorArgument = null)
    {
        // The argument is stored before the key, so the message is resolved with the argument that
        // belongs to the new key.
        _errorArgument = errorArgument;
        ErrorKey = errorKey;
        OnErrorKeyUpdated();
    }

    private void SetBusy(bool value)
    {
        IsBusy = value;
        // CanCollect reads IsBusy, so the command must re-evaluate whenever the flag changes.
        CollectCommand.NotifyCanExecuteChanged();
    }

    private void Close(bool result)
    {
        _toastTimer.Stop();
        IsToastVisible = false;
        IsOpen = false;
        // TrySetResult tolerates an already completed task, and clearing the field makes a later
        // Cancel do nothing to the finished OpenAsync.
        _completion?.TrySetResult(result);
        _completion = null;
    }

    private void Reset()
    {
        // Clears every piece of per-opening state so nothing from a previous patient leaks in;
        // DismissToast also hides a toast still showing from the last collection.
        ClearLines();
        _outstandingCts = 0;
        _proposedInstallment = null;
        _patientName = null;
        Status = ReceivableStatus.Open;
        HasNoBalance = false;
        HasProposedInstallment = false;
        ProposedInstallmentText = string.Empty;
        OutstandingText = string.Empty;
        StatusText = string.Empty;
        AfterPaymentText = string.Empty;
        DiscountText = string.Empty;
        ShouldPrintTicket = true;
        SetError(null);
        DismissToast();
    }

    /// <summary>
    /// Structured log messages for this dialog, with event ids 5601 to 5606.
    /// </summary>
    [LoggerMessage(EventId = 5601, Level = LogLevel.Information, Message = "Encaissement enregistre pour le dossier {PatientId} : {LineCount} versement(s), solde {OutstandingCts} cts.")]
    private partial void LogPaymentRecorded(int patientId, int lineCount, long outstandingCts);

    [LoggerMessage(EventId = 5602, Level = LogLevel.Warning, Message = "Appel API du dialogue d'encaissement en echec : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 5603, Level = LogLevel.Information, Message = "E-ticket {DocumentId} imprime pour le versement {PaymentId}.")]
    private partial void LogTicketPrinted(int paymentId, int documentId);

    [LoggerMessage(EventId = 5604, Level = LogLevel.Warning, Message = "E-ticket {DocumentId} non imprime pour le versement {PaymentId} : encaissement conserve.")]
    private partial void LogTicketPrintFailed(int paymentId, int documentId);

    [LoggerMessage(EventId = 5605, Level = LogLevel.Warning, Message = "Sortie d'e-ticket non journalisee : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogTicketOutputNotRecorded(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 5606, Level = LogLevel.Debug, Message = "Logo du cabinet indisponible (HTTP {StatusCode}) : repli sur le monogramme.")]
    private partial void LogLogoUnavailable(int statusCode);
}
