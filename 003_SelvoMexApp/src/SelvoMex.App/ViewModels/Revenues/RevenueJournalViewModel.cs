/*
 * Drives a revenue journal screen that shows either one day's entries or a month's per-day
 * summary, with totals split by payment method and by practitioner, a status line, and a banner of
 * days still open. Every command, messenger message and child-dialog completion ends in LoadAsync,
 * which uses two flags so that a reload asked for during a load becomes one more pass rather than
 * a parallel fetch. Each pass fills the current view through LoadDayAsync or LoadMonthAsync and
 * then refreshes the open-days banner. Write and reverse rights are read from the session once, in
 * the constructor.
 */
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
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// Journal des revenus (M07), en deux vues — jour et mois — avec un
/// bandeau de totaux qui suit la vue.
/// </summary>
public sealed partial class RevenueJournalViewModel
    : ViewModelBase,
        IRecipient<LanguageChangedMessage>,
        IRecipient<PaymentRecorded>,
        IRecipient<CashClosureCompleted>,
        IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Module code given to the session lookup; writing is allowed only when the returned level
    /// equals Write.
    /// </summary>
    private const string RevenuesModule = "M07";

    private readonly IRevenuesApiClient _revenues;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<RevenueJournalViewModel> _logger;

    /// <summary>
    /// Together with _isLoadQueued, makes LoadAsync non-reentrant: this flag stays true for the
    /// whole loop, and the other records that a reload was requested while the loop was running.
    /// </summary>
    private bool _isLoadInFlight;
    private bool _isLoadQueued;

    [ObservableProperty]
    private ObservableCollection<RevenueRow> entries = [];

    [ObservableProperty]
    private ObservableCollection<RevenueDayRow> days = [];

    [ObservableProperty]
    private ObservableCollection<RevenueTotalRow> byMethod = [];

    [ObservableProperty]
    private ObservableCollection<RevenueTotalRow> byPractitioner = [];

    /// <summary>
    /// Filled in both views. CloseOldestOpenDay takes index 0 as the oldest, so it depends on the
    /// order the API returns.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RevenueDayRow> openDays = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReverseEntryCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenPaymentCommand))]
    private RevenueRow? selectedEntry;

    /// <summary>
    /// In month view only Year and Month are read. The day part is kept, so returning to day view
    /// shows the same day.
    /// </summary>
    [ObservableProperty]
    private DateOnly selectedDate;

    /// <summary>Vue affichée : mois si vrai, jour sinon.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayView))]
    [NotifyCanExecuteChangedFor(nameof(OpenWizardCommand))]
    private bool isMonthView;

    [ObservableProperty]
    private string periodText = string.Empty;

    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string cashText = string.Empty;

    [ObservableProperty]
    private string cardAndChequeText = string.Empty;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// Only set by LoadDayAsync. Month view forces it to false, which disables closing and
    /// reversing from that view.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenWizardCommand))]
    [NotifyCanExecuteChangedFor(nameof(ReverseClosureCommand))]
    private bool isDayClosed;

    /// <summary>
    /// True when a day has no closure but every entry in it is already locked.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenWizardCommand))]
    private bool isDaySwept;

    [ObservableProperty]
    private bool isMonthFiscallyLocked;

    [ObservableProperty]
    private string closureDetailText = string.Empty;

    [ObservableProperty]
    private string footerText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenDays))]
    private string openDaysText = string.Empty;

    [ObservableProperty]
    private RevenueDayRow? selectedDay;

    [ObservableProperty]
    private bool isEmpty = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenWizardCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseOldestOpenDayCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenManualEntryCommand))]
    private bool canWrite;

    /// <summary>
    /// False when there is no current user, because the null-conditional comparison then yields
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool canReverse;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Id of the displayed day's closure, used as the target of ReverseClosure. It is null in month
    /// view and for a day that has no closure.
    /// </summary>
    private int? _activeClosureId;

    public RevenueJournalViewModel(
        IRevenuesApiClient revenues,
        IPatientNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        CashClosureWizardViewModel wizard,
        ManualEntryDialogViewModel manualEntry,
        IClock clock,
        IMessenger messenger,
        ILogger<RevenueJournalViewModel> logger)
    {
        // These four arguments are dereferenced right here, through event subscriptions,
        // clock.Today and Register.
        ArgumentNullException.ThrowIfNull(wizard);
        ArgumentNullException.ThrowIfNull(manualEntry);
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(clock);

        _revenues = revenues;
        _navigation = navigation;
        _localization = localization;
        _logger = logger;
        Wizard = wizard;
        ManualEntry = manualEntry;
        // Assigns the backing field, so no change notification is raised during construction.
        selectedDate = clock.Today;
        // When the closure wizard or the manual entry dialog finishes, the journal reloads.
        Wizard.Completed += OnWorkCompleted;
        ManualEntry.Completed += OnWorkCompleted;

        // CanWrite is set only here, and so are the command states that depend on it.
        CanWrite = session.GetAccessLevel(RevenuesModule) == AccessLevel.Write;
        CanReverse = session.CurrentUser?.Role == UserRole.Admin;

        // Registers explicit lambdas that forward each message type to the matching Receive
        // overload below.
        messenger.Register<RevenueJournalViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
        messenger.Register<RevenueJournalViewModel, PaymentRecorded>(this, (r, m) => r.Receive(m));
        messenger.Register<RevenueJournalViewModel, CashClosureCompleted>(this, (r, m) => r.Receive(m));
        messenger.Register<RevenueJournalViewModel, RealtimeReconnectedMessage>(this, (r, m) => r.Receive(m));
    }

    public CashClosureWizardViewModel Wizard { get; }

    public ManualEntryDialogViewModel ManualEntry { get; }

    public bool IsDayView => !IsMonthView;

    public bool HasOpenDays => OpenDays.Count > 0;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task PreviousAsync()
    {
        // DateOnly.AddMonths clamps the day: stepping back a month from 31 March gives the last
        // day of February, and stepping forward again gives 28 or 29 March, not 31.
        SelectedDate = IsMonthView
            ? SelectedDate.AddMonths(-1)
            : SelectedDate.AddDays(-1);
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextAsync()
    {
        SelectedDate = IsMonthView
            ? SelectedDate.AddMonths(1)
            : SelectedDate.AddDays(1);
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowDayAsync()
    {
        IsMonthView = false;
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowMonthAsync()
    {
        IsMonthView = true;
        return LoadAsync();
    }

    /// <summary>Ouvre la journée pointée dans la vue mois.</summary>
    [RelayCommand]
    private Task OpenSelectedDayAsync()
    {
        // With no day selected in the month list, nothing changes.
        if (SelectedDay is not { } day)
        {
            return Task.CompletedTask;
        }

        IsMonthView = false;
        SelectedDate = day.Date;
        return LoadAsync();
    }

    /// <summary>Ouvre l'assistant de clôture sur la date affichée.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenWizard))]
    private Task OpenWizardAsync() => Wizard.OpenAsync(SelectedDate);

    /// <summary>
    /// The wizard can open only in day view, for a day that is neither closed nor swept, and only
    /// with write access.
    /// </summary>
    private bool CanOpenWizard() => CanWrite && !IsDayClosed && !IsDaySwept && !IsMonthView;

    /// <summary>Ouvre l'assistant sur la plus ancienne journée ouverte.</summary>
    [RelayCommand(CanExecute = nameof(CanCloseOpenDay))]
    private Task CloseOldestOpenDayAsync()
    {
        // Repeats the CanExecute guard, so a direct call with an empty list does nothing.
        return OpenDays.Count == 0
            ? Task.CompletedTask
            : Wizard.OpenAsync(OpenDays[0].Date);
    }

    private bool CanCloseOpenDay() => CanWrite && HasOpenDays;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void OpenManualEntry() => ManualEntry.Open();

    /// <summary>Ouvre le dossier du patient de la ligne — navigation, pas duplication.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenPayment))]
    private void OpenPayment()
    {
        // Navigates only when the row has a patient id. A row without one does nothing here.
        if (SelectedEntry is { PatientId: { } patientId })
        {
            _navigation.ShowPatient(patientId);
        }
    }

    /// <summary>
    /// Both ids must be present, although only PatientId is used for the navigation.
    /// </summary>
    private bool CanOpenPayment() =>
        SelectedEntry is { PaymentId: not null, PatientId: not null };

    [RelayCommand(CanExecute = nameof(CanReverseEntry))]
    private async Task ReverseEntryAsync()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }

        ErrorMessage = null;
        try
        {
            await _revenues.ReverseManualEntryAsync(entry.Id);
            // Reloads only after a successful reversal. On failure the error text is shown and the
            // displayed data stays as it was.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    /// <summary>
    /// Only manual entries that are not yet locked can be reversed, and only by an admin.
    /// </summary>
    private bool CanReverseEntry() =>
        CanReverse && SelectedEntry is { IsManual: true, IsLocked: false };

    /// <summary>Annule la clôture de la date affichée (Admin).</summary>
    [RelayCommand(CanExecute = nameof(CanReverseClosure))]
    private async Task ReverseClosureAsync()
    {
        // No closure id, as in month view or on an open day, makes this a no-op.
        if (_activeClosureId is not { } closureId)
        {
            return;
        }

        ErrorMessage = null;
        try
        {
            await _revenues.ReverseClosureAsync(closureId);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
    }

    private bool CanReverseClosure() => CanReverse && IsDayClosed;

    /// <summary>
    /// A second caller returns at once, and its task completes before the data is refreshed. For
    /// example, if a PaymentRecorded and a CashClosureCompleted both arrive during one pass, they
    /// set the queued flag twice, which produces a single extra pass.
    /// </summary>
    private async Task LoadAsync()
    {
        // Un rechargement survenu pendant qu'un chargement est déjà en vol
        // (un encaissement, une clôture) est servi par un rechargement de
        // plus, exécuté aussitôt après : jamais perdu, jamais deux en parallèle.
        if (_isLoadInFlight)
        {
            _isLoadQueued = true;
            return;
        }

        _isLoadInFlight = true;
        // IsBusy covers the whole loop, including queued passes, and not just one fetch.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            do
            {
                // Cleared at the start of each pass, so any request made during this pass is
                // caught by the while test.
                _isLoadQueued = false;
                if (IsMonthView)
                {
                    await LoadMonthAsync();
                }
                else
                {
                    await LoadDayAsync();
                }

                // Open days are fetched after either view, because the banner does not depend on
                // the view.
                await LoadOpenDaysAsync();
            } while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // An ApiException ends the loop, and any queued pass is dropped. The finally block
            // clears both flags so the next call can start.
            ErrorMessage = RevenueText.ResolveError(_localization, ex);
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadDayAsync()
    {
        var day = await _revenues.GetDayAsync(SelectedDate);
        // Days is emptied so that month rows do not remain visible in day view.
        Entries = new ObservableCollection<RevenueRow>(day.Entries.Select(e => RevenueRow.From(_localization, e)));
        Days = [];
        IsEmpty = Entries.Count == 0;
        // In day view the line count passed on is the number of entries.
        ApplyTotals(day.TotalCts, day.ByMethod, day.ByPractitioner, day.Entries.Count);

        _activeClosureId = day.Closure?.Id;
        IsDayClosed = day.Closure is not null;
        // Example: three entries all locked and no closure gives a swept day, while a day with
        // zero entries counts as open.
        IsDaySwept = day.Closure is null
            && day.Entries.Count > 0
            && day.Entries.All(e => e.IsLocked);
        IsMonthFiscallyLocked = false;

        // Closed takes priority over swept, and swept over open.
        StatusText = _localization.GetString(
            IsDayClosed
                ? "Revenues_Status_Closed"
                : IsDaySwept ? "Revenues_Status_Swept" : "Revenues_Status_Open");

        var closure = day.Closure;
        // The closure detail template receives the closure's line count and its formatted total
        // amount.
        ClosureDetailText = closure is not null
            ? string.Format(
                CultureInfo.CurrentCulture,
                _localization.GetString("Revenues_ClosureDetail"),
                closure.LineCount,
                RevenueText.FormatAmountDa(_localization, closure.TotalAmountCts))
            : IsDaySwept
                ? _localization.GetString("Revenues_SweptDetail")
                : string.Empty;

        PeriodText = RevenueText.FormatDate(SelectedDate);
    }

    private async Task LoadMonthAsync()
    {
        var month = await _revenues.GetMonthAsync(SelectedDate.Year, SelectedDate.Month);
        Days = new ObservableCollection<RevenueDayRow>(
            month.Days.Select(d => RevenueDayRow.From(_localization, d)));
        Entries = [];
        IsEmpty = Days.Count == 0;
        // In month view the line count passed on is the number of days returned, not the number of
        // entries.
        ApplyTotals(month.TotalCts, month.ByMethod, month.ByPractitioner, month.Days.Count);

        // Clearing the day closure state disables OpenWizard and ReverseClosure while the month is
        // displayed.
        _activeClosureId = null;
        IsDayClosed = false;
        IsDaySwept = false;
        IsMonthFiscallyLocked = month.IsFiscallyLocked;
        StatusText = _localization.GetString(
            month.IsFiscallyLocked ? "Revenues_Status_FiscallyLocked" : "Revenues_Status_Month");
        ClosureDetailText = string.Empty;

        // The first of the month is built only to format the month and year for display.
        PeriodText = new DateOnly(SelectedDate.Year, SelectedDate.Month, 1)
            .ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Journées ouvertes à solder, la plus ancienne en tête.
    /// </summary>
    private async Task LoadOpenDaysAsync()
    {
        var open = await _revenues.GetOpenDaysAsync();
        // Each open day is wrapped in a RevenueMonthDayDto with false as its last argument so that
        // it can reuse RevenueDayRow.
        OpenDays = new ObservableCollection<RevenueDayRow>(
            open.Select(d => RevenueDayRow.From(_localization, new RevenueMonthDayDto(d.Date, d.LineCount, d.TotalCts, false))));
        // The banner receives the number of open days, their summed line count and their summed
        // amount.
        OpenDaysText = OpenDays.Count == 0
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                _localization.GetString("Revenues_OpenDaysBanner"),
                OpenDays.Count,
                open.Sum(d => d.LineCount),
                RevenueText.FormatAmountDa(_localization, open.Sum(d => d.TotalCts)));
        // Raised explicitly because replacing OpenDays does not notify HasOpenDays when
        // OpenDaysText ends up unchanged. The command depends on HasOpenDays.
        OnPropertyChanged(nameof(HasOpenDays));
        CloseOldestOpenDayCommand.NotifyCanExecuteChanged();
    }

    private void ApplyTotals(
        long totalCts,
        IReadOnlyList<MethodTotalDto> methods,
        IReadOnlyList<PractitionerTotalDto> practitioners,
        int lineCount)
    {
        TotalText = RevenueText.FormatAmountDa(_localization, totalCts);

        // Espèces d'un côté, tout le reste (carte, chèque) de l'autre.
        var cash = methods.Where(m => m.Method == PaymentMethod.Cash).Sum(m => m.AmountCts);
        var cardAndCheque = methods.Where(m => m.Method != PaymentMethod.Cash).Sum(m => m.AmountCts);
        CashText = RevenueText.FormatAmountDa(_localization, cash);
        CardAndChequeText = RevenueText.FormatAmountDa(_localization, cardAndCheque);

        // One row per method or practitioner, in the order the API returns them.
        ByMethod = new ObservableCollection<RevenueTotalRow>(
            methods.Select(m => new RevenueTotalRow(
                RevenueText.FormatMethod(_localization, m.Method),
                RevenueText.FormatAmountDa(_localization, m.AmountCts),
                m.LineCount)));
        ByPractitioner = new ObservableCollection<RevenueTotalRow>(
            practitioners.Select(p => new RevenueTotalRow(
                RevenueText.FormatPractitioner(_localization, p.PractitionerName),
                RevenueText.FormatAmountDa(_localization, p.AmountCts),
                p.LineCount)));

        // The footer template is chosen from IsMonthView, which matches the branch of LoadAsync
        // that called this method.
        FooterText = string.Format(
            CultureInfo.CurrentCulture,
            _localization.GetString(IsMonthView ? "Revenues_Footer_Month" : "Revenues_Footer_Day"),
            lineCount,
            TotalText);
    }

    /// <summary>Reprend la vue après une clôture ou une écriture manuelle.</summary>
    private void OnWorkCompleted(object? sender, EventArgs e) => _ = LoadAsync();

    /// <summary>
    /// Reloading rebuilds every localized text and amount in the new language.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => _ = LoadAsync();

    /// <summary>Un encaissement a pu passer : la vue se remet à jour d'elle-même.</summary>
    public void Receive(PaymentRecorded message) => _ = LoadAsync();

    /// <summary>Une clôture passe : la journée se met à jour.</summary>
    public void Receive(CashClosureCompleted message) => _ = LoadAsync();

    /// <summary>
    /// Reconnexion au temps réel : un encaissement, une clôture ou une
    /// écriture passés pendant la coupure n'ont pas été reçus — la
    /// journée se remet à jour pour les rattraper.
    /// </summary>
    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();

    /// <summary>
    /// Only the status code and error code are logged, nothing from the request.
    /// </summary>
    [LoggerMessage(EventId = 4701, Level = LogLevel.Warning, Message = "Appel M07 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
