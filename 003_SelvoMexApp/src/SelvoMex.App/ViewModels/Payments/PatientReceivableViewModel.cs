/*
 * Backs one patient's receivables tab. It loads that patient's summary, plan balances, installment
 * schedule and payment history from the payments API for the selected period, and offers commands
 * to reverse a payment, create a schedule and close a schedule. Two flags coalesce loads, so only
 * one request runs at a time and any request made meanwhile causes exactly one extra run. Reverse,
 * create and close each call the API and then reload, but only when the call succeeds. Schedule
 * drafts are built from the last loaded outstanding balance, and their change events keep a
 * running total. Language changes reformat every text from cached state without a reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// Payments of one patient: plan balances, installment schedule, payment history.
/// The schedule dialog draws a draft in both directions: the installment count
/// distributes the outstanding balance over monthly dates, and each draft amount
/// stays editable with the whole summing to the outstanding.
/// </summary>
public sealed partial class PatientReceivableViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<Domain.Events.PaymentRecorded>
{
    /// <summary>
    /// Schedule-dialog error keys. The first is set when a draft amount is missing or not positive,
    /// or when the amounts don't sum to the outstanding. The second is set when a due date is
    /// missing or the dates are not strictly increasing after today.
    /// </summary>
    private const string ScheduleTotalMismatchKey = "ERR_M06_06";
    private const string ScheduleDatesInvalidKey = "ERR_M06_07";
    /// <summary>
    /// Used when the dialog opens and whenever the count text fails to parse. ReadInstallmentCount
    /// clamps any parsed count to the range 1 to 36.
    /// </summary>
    private const int DefaultInstallmentCount = 3;
    private const int MaximumInstallmentCount = 36;
    private readonly IPaymentsApiClient _payments;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;

    /// <summary>
    /// Zero until Attach runs, and LoadAsync does nothing while it is zero or negative. LoadAsync
    /// compares it again after the await so that a result for a patient no longer shown is dropped.
    /// </summary>
    private int _patientId;
    /// <summary>
    /// The last loaded receivable. Drafts, the schedule total and validation all take the
    /// outstanding balance from it, and a language change reapplies it. While it is null, the
    /// outstanding counts as 0.
    /// </summary>
    private PatientReceivableDto? _receivable;
    /// <summary>
    /// The row chosen by RequestReverse and awaiting confirmation. Cancel clears it, and
    /// ConfirmReverseAsync always clears it in its finally block.
    /// </summary>
    private PaymentHistoryRow? _paymentPendingReversal;
    /// <summary>
    /// Kept beside ErrorKey so that OnErrorKeyUpdated can resolve the same message again in a new
    /// language.
    /// </summary>
    private string? _errorArgument;
    /// <summary>
    /// The schedule dialog's own error key and argument, stored apart from the tab error for the
    /// same reason.
    /// </summary>
    private string? _scheduleErrorKey;
    private string? _scheduleErrorArgument;
    private readonly ILogger<PatientReceivableViewModel> _logger;
    /// <summary>
    /// The in-flight flag is true while a receivable request is awaited. The queued flag records
    /// refresh requests that arrive meanwhile, or a result dropped because the patient changed. It
    /// causes one more LoadAsync run once the current one ends.
    /// </summary>
    private bool _isLoadInFlight;
    private bool _isLoadQueued;

    [ObservableProperty] private string totalBilledText = string.Empty;
    [ObservableProperty] private string totalPaidText = string.Empty;
    [ObservableProperty] private string outstandingText = string.Empty;
    [ObservableProperty] private ReceivableStatus status = ReceivableStatus.Settled;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private bool hasPlanBalances;
    /// <summary>
    /// Changing this flag re-evaluates CanExecute for both the open and the close command, so their
    /// buttons follow every reload.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenScheduleDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(RequestCloseScheduleCommand))]
    private bool hasSchedule;
    /// <summary>
    /// A change here re-evaluates whether a new schedule can be opened.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenScheduleDialogCommand))]
    private bool hasOutstandingBalance;
    [ObservableProperty] private string scheduleNotesText = string.Empty;
    [ObservableProperty] private bool hasPayments;
    [ObservableProperty] private bool canReversePayments;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private bool isScheduleDialogOpen;
    /// <summary>
    /// The initial count text uses invariant formatting, because ReadInstallmentCount parses it
    /// with the invariant culture.
    /// </summary>
    [ObservableProperty] private string scheduleCountText = DefaultInstallmentCount.ToString(CultureInfo.InvariantCulture);
    [ObservableProperty] private string scheduleNotes = string.Empty;
    [ObservableProperty] private string scheduleTotalText = string.Empty;
    [ObservableProperty] private string? scheduleErrorText;
    [ObservableProperty] private bool isReverseConfirmationOpen;
    [ObservableProperty] private string reverseConfirmationText = string.Empty;
    [ObservableProperty] private bool isCloseScheduleConfirmationOpen;

    public PatientReceivableViewModel(
        IPaymentsApiClient payments,
        ISessionService session,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<PatientReceivableViewModel> logger)
    {
        // The messenger is used right away to register, and both handlers forward to the public
        // Receive overloads.
        ArgumentNullException.ThrowIfNull(messenger);
        _payments = payments;
        _session = session;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        // Built from the defaults with localized labels. If no option is selected, LoadAsync falls
        // back to the first one.
        Periods = new ObservableCollection<ReceivablePeriodOption>(
            ReceivablePeriodOption.CreateDefaults(localization));
        messenger.Register<PatientReceivableViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<PatientReceivableViewModel, Domain.Events.PaymentRecorded>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Raised so the shell can reprint a payment ticket.</summary>
    public event EventHandler<int>? TicketReprintRequested;

    public ObservableCollection<PlanBalanceRow> PlanBalances { get; } = [];

    public ObservableCollection<InstallmentRow> Installments { get; } = [];

    public ObservableCollection<PaymentHistoryRow> Payments { get; } = [];

    public ObservableCollection<ReceivablePeriodOption> Periods { get; }

    public ObservableCollection<InstallmentDraftRow> ScheduleDrafts { get; } = [];

    /// <summary>Shows one patient's receivable tab; reloads only when the patient changes.</summary>
    public void Attach(int patientId)
    {
        // A new id clears the cached receivable, the rows and the summary texts, but does not
        // start a load by itself.
        if (_patientId == patientId)
        {
            return; // keep the tab's state when coming back to the same patient
        }
        _patientId = patientId;
        // With the receivable cleared, schedule totals and validation see an outstanding of 0
        // until the next load completes.
        _receivable = null;
        ClearRows();
        TotalBilledText = string.Empty;
        TotalPaidText = string.Empty;
        OutstandingText = string.Empty;
        Status = ReceivableStatus.Settled;
        StatusText = string.Empty;
        HasOutstandingBalance = false;
    }

    protected override void OnErrorKeyUpdated() =>
        ErrorText = PaymentText.ResolveError(_localization, ErrorKey, _errorArgument);

    public void Receive(LanguageChangedMessage message)
    {
        // Labels, summary texts, the schedule total and both error texts are rebuilt from cached
        // state, and nothing is fetched again.
        foreach (var period in Periods)
        {
            period.ApplyLabels(_localization);
        }
        var receivable = _receivable;
        if (receivable is not null)
        {
            ApplyReceivable(receivable);
        }
        ApplyScheduleTotal();
        OnErrorKeyUpdated();
        ApplyScheduleError();
    }

    /// <summary>
    /// A payment recorded anywhere refreshes the tab only when it shows this same
    /// patient; an already-open schedule dialog keeps its edits.
    /// </summary>
    public void Receive(Domain.Events.PaymentRecorded message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Goes through LoadCommand, which starts LoadAsync without awaiting it. A load already
        // running therefore queues a rerun instead of overlapping. Only the tab's rows change,
        // because LoadAsync never touches ScheduleDrafts.
        if (message.PatientId == _patientId)
        {
            LoadCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (_patientId <= 0)
        {
            return;
        }
        // A load already in flight must not run its callback twice : coalesce.
        if (_isLoadInFlight)
        {
            _isLoadQueued = true;
            return;
        }

        // The id is captured before the await, so a patient switched meanwhile by Attach can be
        // detected afterwards.
        var patientId = _patientId;
        // Resolve turns the selected option into a From/To range relative to today. When nothing
        // is selected, Periods[0] decides the range.
        var period = (Periods.FirstOrDefault(option => option.IsSelected) ?? Periods[0]).Resolve(_clock.Today);
        var from = period.From;
        var to = period.To;

        try
        {
            _isLoadInFlight = true;
            IsBusy = true;
            SetError(null);
            var receivable = await _payments.GetPatientReceivableAsync(patientId, from, to);
            // If Attach changed the patient during the await, the stale result is discarded. The
            // queued flag then makes the follow-up run load the new patient.
            if (patientId == _patientId)
            {
                _receivable = receivable;
                ApplyReceivable(receivable);
            }
            else
            {
                _isLoadQueued = true;
            }
        }
        catch (ApiException exception)
        {
            // On failure the previous receivable and rows stay as they were, and only the error
            // text changes.
            SetErrorFrom(exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
            // The flag is cleared before the queue check below, so the recursive call actually
            // runs instead of queuing itself again.
            _isLoadInFlight = false;
        }

        // A refresh requested while this load ran (e.g. a payment recorded meanwhile by
        // another tab) still gets applied, as one more run.
        if (_isLoadQueued)
        {
            _isLoadQueued = false;
            // Each rerun clears the queue flag first, so the chain stops once no new request
            // arrived during the latest run.
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task SetPeriodAsync(ReceivablePeriodOption? period)
    {
        // Clicking the option that is already selected does not trigger a reload.
        if (period is null || period.IsSelected)
        {
            return;
        }
        foreach (var option in Periods)
        {
            // Compared by reference, so exactly the clicked option ends up selected.
            option.IsSelected = ReferenceEquals(option, period);
        }
        await LoadAsync();
    }

    [RelayCommand]
    private void ReprintTicket(PaymentHistoryRow? row)
    {
        // Rows without a DocumentId are ignored, and no event is raised for them.
        if (row?.DocumentId is { } documentId)
        {
            TicketReprintRequested?.Invoke(this, documentId);
        }
    }

    [RelayCommand]
    private void RequestReverse(PaymentHistoryRow? row)
    {
        // All three must hold: a row, a reversible row, and an Admin user as set in
        // ApplyReceivable.
        if (row is null || !row.CanReverse || !CanReversePayments)
        {
            return;
        }
        _paymentPendingReversal = row;
        ReverseConfirmationText = _localization.GetFormattedString(
            "Payments_Receivable_ReverseMessage", row.AmountText, row.DateText);
        IsReverseConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelReverse()
    {
        _paymentPendingReversal = null;
        IsReverseConfirmationOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmReverseAsync()
    {
        // Copied locally because the finally block below clears the field.
        var row = _paymentPendingReversal;
        if (row is null)
        {
            return;
        }

        try
        {
            IsBusy = true;
            SetError(null);
            await _payments.ReversePaymentAsync(row.Id);
            LogPaymentReversed(row.Id, _patientId);
        }
        catch (ApiException exception)
        {
            SetErrorFrom(exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            // After a failure the reload is skipped, but the finally block still closes the
            // confirmation and forgets the row.
            return;
        }
        finally
        {
            IsBusy = false;
            IsReverseConfirmationOpen = false;
            _paymentPendingReversal = null;
        }

        // Reloads only after a successful reversal, so totals and history reflect it.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanOpenScheduleDialog))]
    private void OpenScheduleDialog()
    {
        // Setting the count text fires OnScheduleCountTextChanged before the drafts are rebuilt.
        // DistributeInstallments then replaces any drafts left from an earlier opening.
        ScheduleCountText = DefaultInstallmentCount.ToString(CultureInfo.InvariantCulture);
        ScheduleNotes = string.Empty;
        SetScheduleError(null);
        DistributeInstallments();
        IsScheduleDialogOpen = true;
    }

    [RelayCommand]
    private void Distribute() => DistributeInstallments();

    [RelayCommand]
    private void CancelSchedule()
    {
        IsScheduleDialogOpen = false;
        ClearScheduleDrafts();
        SetScheduleError(null);
    }

    [RelayCommand]
    private async Task CreateScheduleAsync()
    {
        // A validation failure has already set the schedule error, and the dialog stays open with
        // its drafts.
        if (!TryBuildScheduleRequest(out var request))
        {
            return;
        }

        try
        {
            IsBusy = true;
            SetScheduleError(null);
            var schedule = await _payments.CreateScheduleAsync(request);
            LogScheduleCreated(schedule.Id, _patientId, request.Installments.Count);
            IsScheduleDialogOpen = false;
            ClearScheduleDrafts();
        }
        catch (ApiException exception)
        {
            // API errors are shown inside the dialog rather than as the tab error, and the drafts
            // are kept so they can be corrected.
            SetScheduleError(exception.ErrorCode, exception.ErrorArgument);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The reload brings in the new schedule, which sets HasSchedule and so disables the open
        // command.
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCloseSchedule))]
    private void RequestCloseSchedule() => IsCloseScheduleConfirmationOpen = true;

    [RelayCommand]
    private void CancelCloseSchedule() => IsCloseScheduleConfirmationOpen = false;

    [RelayCommand]
    private async Task ConfirmCloseScheduleAsync()
    {
        try
        {
            IsBusy = true;
            SetError(null);
            // The schedule is closed by patient id, since a patient has at most the one schedule
            // the tab shows.
            await _payments.CloseScheduleAsync(_patientId);
            LogScheduleClosed(_patientId);
        }
        catch (ApiException exception)
        {
            SetErrorFrom(exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
            IsCloseScheduleConfirmationOpen = false;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Opening is allowed only when no schedule exists and the outstanding is above zero.
    /// </summary>
    private bool CanOpenScheduleDialog() => !HasSchedule && HasOutstandingBalance;

    private bool CanCloseSchedule() => HasSchedule;

    /// <summary>
    /// Editing the count refreshes only the total text. The drafts change only when Distribute or
    /// OpenScheduleDialog runs.
    /// </summary>
    partial void OnScheduleCountTextChanged(string value) => ApplyScheduleTotal();

    private void ApplyReceivable(PatientReceivableDto receivable)
    {
        var summary = receivable.Summary;
        Status = summary.Status;
        StatusText = PaymentText.FormatStatus(_localization, summary.Status);
        TotalBilledText = PaymentText.FormatAmountDa(_localization, summary.TotalBilledCts);
        TotalPaidText = PaymentText.FormatAmountDa(_localization, summary.TotalPaidCts);
        OutstandingText = PaymentText.FormatAmountDa(_localization, summary.OutstandingBalanceCts);
        // Any positive outstanding allows opening the schedule dialog, while zero or a negative
        // value blocks it.
        HasOutstandingBalance = summary.OutstandingBalanceCts > 0;
        // Re-evaluated on every apply, so only a session user with the Admin role can reverse
        // payments.
        CanReversePayments = _session.CurrentUser?.Role == Domain.Enums.UserRole.Admin;

        PlanBalances.Clear();
        foreach (var plan in receivable.PlanBalances)
        {
            PlanBalances.Add(new PlanBalanceRow(plan, _localization));
        }
        HasPlanBalances = PlanBalances.Count > 0;

        Installments.Clear();
        // A missing schedule yields no installment rows, and HasSchedule then becomes false.
        foreach (var installment in receivable.Schedule?.Installments ?? [])
        {
            Installments.Add(new InstallmentRow(installment, _localization));
        }
        HasSchedule = receivable.Schedule is not null;
        // When the schedule or its notes are absent, the "Common_NoValue" text is shown instead.
        ScheduleNotesText = Patients.PatientTextFormatter.FormatOptional(
            _localization, receivable.Schedule?.Notes, "Common_NoValue");

        Payments.Clear();
        foreach (var payment in receivable.Payments)
        {
            Payments.Add(new PaymentHistoryRow(payment, _localization));
        }
        HasPayments = Payments.Count > 0;
    }

    private void ClearRows()
    {
        PlanBalances.Clear();
        Installments.Clear();
        Payments.Clear();
        HasPlanBalances = false;
        HasSchedule = false;
        HasPayments = false;
    }

    private void ClearScheduleDrafts()
    {
        // Handlers are detached before clearing, so discarded drafts can no longer update the
        // total.
        foreach (var draft in ScheduleDrafts)
        {
            draft.Changed -= OnScheduleDraftChanged;
        }
        ScheduleDrafts.Clear();
    }

    private void OnScheduleDraftChanged(object? sender, EventArgs e) => ApplyScheduleTotal();

    /// <summary>
    /// Splits the outstanding evenly over the chosen count, monthly dates from today;
    /// the last draft absorbs the rounding remainder so the total is exact.
    /// </summary>
    private void DistributeInstallments()
    {
        ClearScheduleDrafts();
        var count = ReadInstallmentCount();
        // Example: an outstanding of 10000 and a count of 3 give a share of 3333. The first two
        // drafts get 3333 and the last gets 10000 − 6666 = 3334, which sums back to exactly 10000.
        var outstanding = _receivable?.Summary.OutstandingBalanceCts ?? 0;
        var share = count > 0 ? outstanding / count : 0;
        var today = _clock.Today;
        for (var index = 0; index < count; index++)
        {
            var amount = index == count - 1 ? outstanding - share * (count - 1) : share;
            // Due dates fall one, two, three months after today, at midnight. DateOnly.AddMonths
            // clamps to the month's end, so January 31 becomes the last day of February.
            var draft = new InstallmentDraftRow(today.AddMonths(index + 1).ToDateTime(TimeOnly.MinValue), amount);
            draft.Changed += OnScheduleDraftChanged;
            ScheduleDrafts.Add(draft);
        }
        ApplyScheduleTotal();
    }

    private int ReadInstallmentCount()
    {
        // Examples: "abc" gives 3, "0" and "-2" give 1, and "50" gives 36.
        return !int.TryParse(ScheduleCountText, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var count)
            ? DefaultInstallmentCount
            : Math.Clamp(count, 1, MaximumInstallmentCount);
    }

    private void ApplyScheduleTotal()
    {
        long drafted = 0;
        // Amounts that fail to parse are skipped, so the total shows only the sum that could be
        // read.
        foreach (var draft in ScheduleDrafts)
        {
            if (draft.TryGetAmountCts(out var amount))
            {
                drafted += amount;
            }
        }
        var outstanding = _receivable?.Summary.OutstandingBalanceCts ?? 0;
        ScheduleTotalText = _localization.GetFormattedString(
            "Payments_Schedule_Total",
            PaymentText.FormatAmountDa(_localization, drafted),
            PaymentText.FormatAmountDa(_localization, outstanding));
    }

    private bool TryBuildScheduleRequest(out CreateScheduleRequest request)
    {
        // The out parameter must be assigned before any early false return, so a placeholder is
        // set first.
        request = new CreateScheduleRequest(_patientId, [], null);
        var outstanding = _receivable?.Summary.OutstandingBalanceCts ?? 0;
        var installments = new List<InstallmentDraftDto>(ScheduleDrafts.Count);
        long drafted = 0;
        foreach (var draft in ScheduleDrafts)
        {
            // The first invalid draft stops the whole check and sets its error.
            if (draft.DueDate is not { } dueDate)
            {
                SetScheduleError(ScheduleDatesInvalidKey);
                return false;
            }
            // An unreadable amount, zero or a negative value is reported with the same
            // total-mismatch key.
            if (!draft.TryGetAmountCts(out var amount) || amount <= 0)
            {
                SetScheduleError(ScheduleTotalMismatchKey, PaymentText.FormatDinarsArgument(outstanding));
                return false;
            }
            drafted += amount;
            installments.Add(new InstallmentDraftDto(DateOnly.FromDateTime(dueDate), amount));
        }
        // Example: an outstanding of 10000 with drafts of 3333, 3333 and 3333 sums to 9999 and is
        // rejected.
        if (installments.Count == 0 || drafted != outstanding)
        {
            SetScheduleError(ScheduleTotalMismatchKey, PaymentText.FormatDinarsArgument(outstanding));
            return false;
        }
        // Dates must be strictly increasing, the first one after today.
        var floor = _clock.Today;
        // Example: with today on March 10, April 10 followed by April 10 fails on the second
        // draft, because equal dates are not strictly increasing.
        foreach (var installment in installments)
        {
            if (installment.DueDate <= floor)
            {
                SetScheduleError(ScheduleDatesInvalidKey);
                return false;
            }
            floor = installment.DueDate;
        }
        request = new CreateScheduleRequest(
            _patientId,
            installments,
            string.IsNullOrWhiteSpace(ScheduleNotes) ? null : ScheduleNotes.Trim());
        return true;
    }

    /// <summary>Shows an API error, keeping its key and argument.</summary>
    private void SetErrorFrom(ApiException exception) => SetError(exception.ErrorCode, exception.ErrorArgument);

    /// <summary>
    /// The argument is stored before the key, and the text is then resolved explicitly from both.
    /// </summary>
    private void SetError(string? errorKey, string? errorArgument = null)
    {
        _errorArgument = errorArgument;
        ErrorKey = errorKey;
        OnErrorKeyUpdated();
    }

    private void SetScheduleError(string? errorKey, string? errorArgument = null)
    {
        _scheduleErrorKey = errorKey;
        _scheduleErrorArgument = errorArgument;
        ApplyScheduleError();
    }

    private void ApplyScheduleError() =>
        ScheduleErrorText = PaymentText.ResolveError(_localization, _scheduleErrorKey, _scheduleErrorArgument);

    /// <summary>
    /// These logging methods are source-generated from their attributes. API failures log at
    /// Warning level, and the three successful changes log at Information level.
    /// </summary>
    [LoggerMessage(EventId = 5621, Level = LogLevel.Warning,
        Message = "Appel API de l'onglet creances en echec : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    [LoggerMessage(EventId = 5622, Level = LogLevel.Information,
        Message = "Versement {PaymentId} contre-passe sur le dossier {PatientId}.")]
    private partial void LogPaymentReversed(int paymentId, int patientId);

    [LoggerMessage(EventId = 5623, Level = LogLevel.Information,
        Message = "Echeancier {ScheduleId} cree sur le dossier {PatientId} : {InstallmentCount} echeances.")]
    private partial void LogScheduleCreated(int scheduleId, int patientId, int installmentCount);

    [LoggerMessage(EventId = 5624, Level = LogLevel.Information,
        Message = "Echeancier clos sur le dossier {PatientId}.")]
    private partial void LogScheduleClosed(int patientId);
}
