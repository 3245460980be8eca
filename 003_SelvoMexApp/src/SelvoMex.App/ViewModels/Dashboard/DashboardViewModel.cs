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
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Dashboard;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Workstation information panel — static readout of indicators, one-click navigation, and
/// the monthly calendar. Data comes from a single server aggregate; updates arrive as
/// domain events arrive, never by polling.
/// </summary>
/// <remarks>
/// Invariants:
/// <list type="bullet">
///   <item><description>The clock and the last-updated readout are local-machine time —
///   never the server clock.</description></item>
///   <item><description>Aggregates seeded at load (receivables, today's appointments) are folded
///   live from <c>PaymentRecorded</c> / <c>AppointmentChanged</c> events; anything not touched by
///   an event shows the value loaded at the last refresh (<c>LastUpdatedText</c>).</description></item>
/// </list>
/// </remarks>
public partial class DashboardViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<WaitingQueueChanged>,
    IRecipient<PaymentRecorded>,
    IRecipient<AppointmentChanged>,
    IRecipient<CashClosureCompleted>,
    IRecipient<BackupCompleted>
{
    private const int BackupStaleDays = 3;
    private const int WeekLength = 7;
    private const int CalendarCellCount = 42;
    private const int DangerDaysThreshold = 3;
    private const int MaxTodayReminders = 5;
    private const int WarningDaysThreshold = 7;

    private static readonly SKColor DcColor = SKColor.Parse("#0D9488");
    private static readonly SKColor OdfColor = SKColor.Parse("#6366F1");
    private static readonly SKColor ParoColor = SKColor.Parse("#F59E0B");
    private static readonly SKColor PathoColor = SKColor.Parse("#EF4444");
    private static readonly SKColor ProsthesisColor = SKColor.Parse("#8B5CF6");
    private static readonly SKColor ImplantColor = SKColor.Parse("#0EA5E9");

    private readonly IMessenger _messenger;
    private readonly ReportRequestStore _reportRequests;
    private readonly IDashboardApiClient _dashboard;
    private readonly IRemindersApiClient _reminders;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<DashboardViewModel> _logger;
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer;

    [ObservableProperty]
    private bool isPatientDeltaNegative;

    [ObservableProperty]
    private bool hasPatientDelta;

    [ObservableProperty]
    private bool hasBackupWarning;

    [ObservableProperty]
    private bool isBackupCritical;

    [ObservableProperty]
    private bool hasActData;

    [ObservableProperty]
    private bool hasDemographicData;

    /// <summary>
    /// Categories of the act pie, index-parallel to its wedges — wedge N is
    /// <c>_actSliceCategories[N]</c>, so a wedge click resolves its own slice regardless
    /// of how many categories this dataset has; filled by BuildActSeries, so it is always
    /// parallel to <c>ActSeries</c>.
    /// </summary>
    private readonly List<ActCategory> _actSliceCategories = [];

    [ObservableProperty]
    private bool hasLastPatients;

    [ObservableProperty]
    private bool hasFiscalDeadlines;

    [ObservableProperty]
    private bool hasTodayReminders;

    [ObservableProperty]
    private string patientCountText = string.Empty;

    [ObservableProperty]
    private string waitingCountText = string.Empty;

    [ObservableProperty]
    private string todayAppointmentCountText = string.Empty;

    [ObservableProperty]
    private string outstandingReceivablesText = string.Empty;

    [ObservableProperty]
    private string patientDeltaText = string.Empty;

    [ObservableProperty]
    private string lastBackupText = string.Empty;

    [ObservableProperty]
    private string backupWarningText = string.Empty;

    [ObservableProperty]
    private IEnumerable<ISeries> actSeries = [];

    [ObservableProperty]
    private IEnumerable<ISeries> demographicSeries = [];

    [ObservableProperty]
    private IEnumerable<Axis> demographicXAxes = [];

    [ObservableProperty]
    private IEnumerable<Axis> demographicYAxes = [];

    [ObservableProperty]
    private ObservableCollection<LastPatientRow> lastPatients = [];

    [ObservableProperty]
    private ObservableCollection<FiscalDeadlineRow> fiscalDeadlines = [];

    [ObservableProperty]
    private ObservableCollection<DashboardReminderRow> todayReminders = [];

    [ObservableProperty]
    private string timeText = string.Empty;

    [ObservableProperty]
    private string dateLongText = string.Empty;

    [ObservableProperty]
    private string monthTitle = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> dayHeaders = [];

    [ObservableProperty]
    private ObservableCollection<CalendarDayItem> calendarDays = [];

    [ObservableProperty]
    private string closureNoticeText = string.Empty;

    [ObservableProperty]
    private string lastUpdatedText = string.Empty;

    // The last loaded aggregate, re-applied when the language changes.
    private DashboardDto? _data;
    private long _outstandingReceivablesCts;
    private int _todayAppointmentCount;
    private int _waitingCount;
    private DateOnly _displayedMonth;

    /// <summary>Whether the role sees the fiscal-deadlines card; the other roles see the day's reminders instead.</summary>
    public bool ShowFiscalCard => _session.CurrentUser?.Role is UserRole.Secretary;

    public bool ShowRemindersCard => !ShowFiscalCard;

    public string? ErrorMessage => ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    /// <summary>
    /// Initializes a new instance of the <see cref="DashboardViewModel"/> class.
    /// </summary>
    /// <param name="dashboard">Client of the dashboard aggregate endpoint.</param>
    /// <param name="reminders">Client of the reminders endpoint.</param>
    /// <param name="session">Source of the role visibility.</param>
    /// <param name="localization">Bilingual labels and category names.</param>
    /// <param name="clock">Date/time abstraction (never DateTime.Now directly).</param>
    /// <param name="messenger">Event bus for domain events and module navigation.</param>
    /// <param name="reportRequests">Consume-on-read store handing a chart click's filter to the report.</param>
    /// <param name="logger">Structured diagnostics.</param>
    public DashboardViewModel(
        IDashboardApiClient dashboard,
        IRemindersApiClient reminders,
        ISessionService session,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ReportRequestStore reportRequests,
        ILogger<DashboardViewModel> logger)
    {
        _messenger = messenger;
        _reportRequests = reportRequests;
        _dashboard = dashboard;
        _reminders = reminders;
        _session = session;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        // The calendar opens on the first day of the current local month.
        _displayedMonth = new DateOnly(_clock.Today.Year, _clock.Today.Month, 1);

        // 1 Hz is enough for a seconds readout and re-renders this view only (no global clock).
        _clockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clockTimer.Tick += OnClockTick;

        messenger.Register<DashboardViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<DashboardViewModel, WaitingQueueChanged>(this, static (r, m) => r.Receive(m));
        messenger.Register<DashboardViewModel, PaymentRecorded>(this, static (r, m) => r.Receive(m));
        messenger.Register<DashboardViewModel, AppointmentChanged>(this, static (r, m) => r.Receive(m));
        messenger.Register<DashboardViewModel, CashClosureCompleted>(this, static (r, m) => r.Receive(m));
        messenger.Register<DashboardViewModel, BackupCompleted>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Re-applies culture-sensitive readouts when the language changes (the calendar titles
    /// and headers, the backup age) — a view can swap its frame without a navigation.
    /// </summary>
    /// <param name="message">Announced language.</param>
    public void Receive(LanguageChangedMessage message)
    {
        UpdateClock();
        BuildCalendar();
        if (_data is not null)
        {
            // Keep the live-folded counts; only their formatting follows the new language.
            long receivables = _outstandingReceivablesCts;
            int appointments = _todayAppointmentCount;
            int waiting = _waitingCount;
            // ApplyData overwrites the three live counters from the aggregate kept at the last
            // load, so they are saved just above and restored just below; without that, a language
            // switch would roll back every payment and appointment folded in since the last
            // refresh.
            ApplyData(_data);
            _outstandingReceivablesCts = receivables;
            _todayAppointmentCount = appointments;
            _waitingCount = waiting;
            TodayAppointmentCountText = _todayAppointmentCount.ToString("N0", CultureInfo.CurrentCulture);
            WaitingCountText = _waitingCount.ToString("N0", CultureInfo.CurrentCulture);
            RefreshOutstandingText();
        }
        OnPropertyChanged(nameof(ErrorMessage));
    }

    /// <inheritdoc />
    protected override void OnErrorKeyUpdated() => OnPropertyChanged(nameof(ErrorMessage));

    /// <summary>Updates the waiting-room count live.</summary>
    /// <param name="message">Waiting-queue change announced by the appointments hub.</param>
    public void Receive(WaitingQueueChanged message)
    {
        // Recounted from the full queue each time rather than adjusted by a delta, so one missed
        // event cannot leave the count off for good.
        _waitingCount = WaitingQueueRules.CountWaiting(message.Entries);
        WaitingCountText = _waitingCount.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Decrements the outstanding-receivables KPI live by the recorded amount; the
    /// subtraction is floored at zero.
    /// </summary>
    public void Receive(PaymentRecorded message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The amount arrives in dinars as a decimal and is rounded half away from zero into whole
        // centimes. Example of the floor: 500 centimes outstanding minus an 800-centime payment
        // shows 0, not -300.
        _outstandingReceivablesCts = Math.Max(0L, _outstandingReceivablesCts - ReceivableCts(message.Amount));
        RefreshOutstandingText();
    }

    /// <summary>
    /// Recomputes today's-appointments KPI live against today as of the local clock: an event
    /// dated another day is ignored entirely — this panel shows TODAY only.
    /// </summary>
    public void Receive(AppointmentChanged message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Compared against the local clock's date at the moment the event arrives, not the date of
        // the last load.
        if (message.Date != _clock.Today) return;

        // Arm order matters: Created counts +1 whatever its status; any other change to Cancelled
        // counts -1; every other change leaves the count as it is.
        int delta = (message.ChangeType, message.NewStatus) switch
        {
            (AppointmentChangeType.Created, _) => 1,
            (_, AppointmentStatus.Cancelled) => -1,
            _ => 0,
        };
        if (delta == 0) return;

        // Floored at zero, so more cancellations than the seeded count cannot show a negative
        // count.
        _todayAppointmentCount = Math.Max(0, _todayAppointmentCount + delta);
        TodayAppointmentCountText = _todayAppointmentCount.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Shows the "day closed" notice.
    /// </summary>
    public void Receive(CashClosureCompleted message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The closure date keeps "/" separators whatever the current language.
        ClosureNoticeText = _localization.GetFormattedString(
            "Dashboard_ClosureCompleted",
            message.ClosureDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Re-renders the backup alert from the carried result — this panel only reacts to a
    /// finished run. Reuses the same rule as the initial load.
    /// </summary>
    public void Receive(BackupCompleted message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // One destination counts as no external copy; only two or more set HasExternalCopy.
        ApplyBackup(new DashboardBackupDto(message.FinishedAtUtc, message.Success, message.Destinations.Count > 1));
    }

    /// <summary>
    /// Renders the backup indicator — age and alert. A missing or failed backup raises a
    /// critical alert; an age over <see cref="BackupStaleDays"/> days raises a stale warning
    /// naming the age; a backup without an external copy raises a non-critical alert.
    /// </summary>
    private void ApplyBackup(DashboardBackupDto? backup)
    {
        if (backup is null)
        {
            LastBackupText = _localization.GetString("Dashboard_Backup_Never");
            RaiseBackupAlert("Dashboard_Backup_NeverWarning", critical: true);
            return;
        }

        DateTime local = backup.FinishedAtUtc.ToLocalTime();
        LastBackupText = local.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        // Age is in calendar days between the backup's local date and today. A backup finished
        // late yesterday has age 1, so age 3 still passes and age 4 raises the stale warning.
        int age = _clock.Today.DayNumber - DateOnly.FromDateTime(local).DayNumber;

        // Checks run in priority order: a failure wins over staleness, and a stale backup without
        // an external copy shows only the stale warning.
        if (!backup.Success)
        {
            RaiseBackupAlert("Dashboard_Backup_Failed", critical: true);
        }
        else if (age > BackupStaleDays)
        {
            HasBackupWarning = true;
            IsBackupCritical = false;
            BackupWarningText = _localization.GetFormattedString("Dashboard_Backup_Stale", age);
        }
        else if (!backup.HasExternalCopy)
        {
            // A fresh backup with no external copy would otherwise read as safe.
            RaiseBackupAlert("Dashboard_Backup_NoExternal", critical: false);
        }
        else
        {
            HasBackupWarning = false;
            IsBackupCritical = false;
            BackupWarningText = string.Empty;
        }
    }

    /// <summary>Shows an alert for a backup problem; critical uses the error tint.</summary>
    private void RaiseBackupAlert(string key, bool critical)
    {
        HasBackupWarning = true;
        IsBackupCritical = critical;
        BackupWarningText = _localization.GetString(key);
    }

    /// <summary>
    /// Monthly comparison of the new-file count, shown only when the previous month had any.
    /// </summary>
    private void ApplyPatientDelta(int thisMonth, int previousMonth)
    {
        // With no files last month there is nothing to compare against, so the delta is hidden
        // rather than shown against zero.
        HasPatientDelta = previousMonth > 0;
        if (!HasPatientDelta)
        {
            PatientDeltaText = string.Empty;
            IsPatientDeltaNegative = false;
            return;
        }

        int delta = thisMonth - previousMonth;
        IsPatientDeltaNegative = delta < 0;
        // Only a positive delta needs an explicit sign; a negative one already carries its minus,
        // and zero shows as "0".
        string sign = delta > 0 ? "+" : string.Empty;
        PatientDeltaText = _localization.GetFormattedString(
            "Dashboard_PatientDelta",
            sign + delta.ToString(CultureInfo.InvariantCulture));
    }

    private void RefreshOutstandingText() =>
        OutstandingReceivablesText = _localization.GetFormattedString(
            "Common_AmountDa", MoneyFormat.FromCentimes(_outstandingReceivablesCts));

    /// <summary>A payment's amount in centimes.</summary>
    private static long ReceivableCts(decimal amountDa)
        => (long)Math.Round(amountDa * MoneyFormat.CentimesPerDinar, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Asks the shell to replace this frame with the module behind a tile — the dashboard
    /// never references another module's view directly.
    /// </summary>
    /// <param name="target">Module to open; the shell resolves and replaces the host frame.</param>
    [RelayCommand]
    private void OpenTarget(DashboardTarget target) => _messenger.Send(new DashboardNavigationMessage(target));

    /// <summary>
    /// Asks the shell to open the act-mix report prefilled with a category — this dashboard
    /// stays ignorant of which window actually handles it.
    /// </summary>
    /// <param name="category">Which slice's prefilled category summary to open.</param>
    [RelayCommand]
    private void OpenActCategory(ActCategory category)
    {
        // The filter is stored before the message is sent, so it is in place by the time the
        // window opened by the message reads it.
        _reportRequests.Set(ReportCode.ActMix, category); // consumed on the report window's OWN Loaded.
        _messenger.Send(new ShowActMixReportMessage(category));
    }

    /// <summary>
    /// Act-mix pie wedge click: resolves the clicked slice through its series and forwards
    /// its category to <see cref="OpenActCategory"/>. A point whose series is not one this
    /// viewmodel built is ignored rather than guessed.
    /// </summary>
    [RelayCommand]
    private void OpenActSlice(object? point)
    {
        if (point is not ChartPoint clicked) return; // no point hit — true click dead zone, not a slice.
        // An empty category list skips the search. Series are matched by reference, so a series
        // not built here gives -1 and is ignored.
        int clickedIndex = _actSliceCategories.Count == 0
            ? -1
            : ActSeries.ToList().FindIndex(s => ReferenceEquals(s, clicked.Context.Series));
        if (clickedIndex >= 0 && clickedIndex < _actSliceCategories.Count)
        {
            OpenActCategory(_actSliceCategories[clickedIndex]); // ActSeries/_actSliceCategories are index-parallel (BuildActSeries rebuilds both together).
        }
    }

    /// <summary>Starts the clock and loads the aggregate. Running again restores the timer.</summary>
    [RelayCommand]
    private async Task LoadedAsync()
    {
        // The readout is filled before the timer starts so the time shows at once instead of after
        // the first one-second tick; the calendar is rebuilt so that today is marked correctly
        // after the view comes back.
        UpdateClock();
        _clockTimer.Start();
        BuildCalendar();
        await LoadAsync();
    }

    /// <summary>
    /// Stops the clock while another page is displayed — it is a pure local-time readout with
    /// nothing to keep current; <see cref="LoadedAsync"/> restarts it when the view comes back.
    /// </summary>
    [RelayCommand]
    private void Unloaded() => _clockTimer.Stop();

    /// <summary>
    /// Reloads the aggregate. Refreshing re-seeds the two live-folded aggregates
    /// (receivables, today's appointments) from the server — the indicators that can drift
    /// from a missed event — and stamps <c>LastUpdatedText</c> with the local readout time.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            ErrorKey = null;
            // _data is stored before ApplyData, so a later language change re-renders this same
            // aggregate.
            DashboardDto data = await _dashboard.GetDashboardAsync();
            _data = data;
            ApplyData(_data);
            await LoadTodayRemindersAsync();
            // Stamped only after a successful load; a failed refresh keeps the previous time,
            // which still names the data on screen.
            RefreshLastUpdated();
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogLoadFailed(exception.StatusCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The "Rappels du jour" card — the live reminders (normal or overdue), at most <see cref="MaxTodayReminders"/>.</summary>
    private async Task LoadTodayRemindersAsync()
    {
        // Roles without the card fetch nothing.
        if (!ShowRemindersCard) return;
        try
        {
            // A reminders failure never fails the dashboard load; the card is emptied and the rest
            // of the panel stays loaded.
            IReadOnlyList<SelvoMex.Domain.Contracts.Reminders.ReminderRowDto> all = await _reminders.GetRemindersAsync();
            TodayReminders = new ObservableCollection<DashboardReminderRow>(all
                .Where(r => r.State is SelvoMex.Domain.Contracts.Reminders.ReminderState.DueSoon or SelvoMex.Domain.Contracts.Reminders.ReminderState.Overdue)
                .Take(MaxTodayReminders)
                .Select(r => new DashboardReminderRow(
                    r.Title,
                    Reminders.ReminderText.FormatDate(r.DueDate),
                    r.State == SelvoMex.Domain.Contracts.Reminders.ReminderState.Overdue,
                    Reminders.ReminderText.ResolveFlowDirection(r.Title))));
        }
        catch (ApiException exception)
        {
            LogTodayRemindersFailed(exception.StatusCode);
            TodayReminders = [];
        }
        // Recomputed on both the success and the failure path.
        HasTodayReminders = TodayReminders.Count > 0;
    }

    /// <summary>Steps the calendar one month back and rebuilds the grid.</summary>
    [RelayCommand]
    private void PreviousMonth()
    {
        _displayedMonth = _displayedMonth.AddMonths(-1);
        BuildCalendar();
    }

    /// <summary>Steps the calendar one month forward and rebuilds the grid.</summary>
    [RelayCommand]
    private void NextMonth()
    {
        _displayedMonth = _displayedMonth.AddMonths(1);
        BuildCalendar();
    }

    /// <summary>
    /// Keeps the aggregate for live folding, then pushes it to every bound surface.
    /// The KPI counts show the values received — nothing inferred.
    /// </summary>
    private void ApplyData(DashboardDto data)
    {
        var culture = CultureInfo.CurrentCulture;
        PatientCountText = data.PatientCount.ToString("N0", culture);
        _waitingCount = data.WaitingCount;
        WaitingCountText = _waitingCount.ToString("N0", culture);
        _todayAppointmentCount = data.TodayAppointmentCount;
        _outstandingReceivablesCts = data.OutstandingReceivablesCts;
        TodayAppointmentCountText = _todayAppointmentCount.ToString("N0", culture);
        RefreshOutstandingText();
        ApplyPatientDelta(data.NewPatientsThisMonth, data.NewPatientsPreviousMonth);
        ApplyBackup(data.LastBackup);
        BuildActSeries(data.ActCategoryDistribution);
        BuildDemographicSeries(data.Demographics);
        BuildLastPatients(data.LastPatients, culture);
        BuildFiscalDeadlines(data.FiscalDeadlines, culture);
    }

    /// <summary>
    /// Act mix — a pie, one wedge per category with a non-zero count.
    /// Rebuilt from the loaded aggregate on every refresh.
    /// </summary>
    private void BuildActSeries(IReadOnlyList<ActCategoryCountDto> distribution)
    {
        // Zero counts are dropped before both lists are built, so no empty wedge is drawn and the
        // category list and the series list stay the same length.
        var breakdown = distribution.Where(d => d.Count > 0).ToList();
        HasActData = breakdown.Count > 0;
        // The categories are rebuilt before ActSeries is assigned, so by the time the series
        // change is announced the lookup list already matches it.
        _actSliceCategories.Clear();
        _actSliceCategories.AddRange(breakdown.Select(d => d.Category));
        // Each category gets its own single-value series, so a clicked point's series position is
        // its category's position in _actSliceCategories.
        ActSeries = breakdown.Select(d => new PieSeries<int>
        {
            Values = [d.Count],
            Name = _localization.GetEnumLabel($"ActCategory_{d.Category}"),
            Fill = new SolidColorPaint(ColorForCategory(d.Category)),
            // Donut look — reads lighter than a solid disc on a KPI card.
            InnerRadius = 50,
        }).ToList();
    }

    /// <summary>
    /// Patients by group — a bar chart. Empty groups still draw so the
    /// three bars stay in a fixed order regardless of the data.
    /// </summary>
    private void BuildDemographicSeries(IReadOnlyList<DemographicGroupDto> demographics)
    {
        // Group names are matched ordinally and case-sensitively; a missing group counts 0, and
        // for a duplicated group the first entry wins.
        string[] groups = ["Male", "Female", "Child"];
        var counts = groups
            .Select(g => demographics.FirstOrDefault(d => string.Equals(d.Group, g, StringComparison.Ordinal))?.Count ?? 0)
            .ToArray();
        HasDemographicData = counts.Any(c => c > 0);

        DemographicSeries =
        [
            new ColumnSeries<int>
            {
                Values = counts,
                Fill = new SolidColorPaint(DcColor),
                MaxBarWidth = 48,
            },
        ];
        DemographicXAxes =
        [
            new Axis
            {
                Labels = [.. groups.Select(g => _localization.GetEnumLabel($"Demographic_{g}"))],
                // Tick marks and the category grid add noise at this size.
                SeparatorsPaint = null,
                TicksPaint = null,
            },
        ];
        DemographicYAxes =
        [
            new Axis { MinLimit = 0, SeparatorsPaint = null, TicksPaint = null },
        ];
    }

    /// <summary>The most recent registrations. Missing fields show the "no value" marker, never a blank.</summary>
    private void BuildLastPatients(IReadOnlyList<LastPatientDto> patients, CultureInfo culture)
    {
        var noValue = _localization.GetString("Common_NoValue");
        LastPatients = [.. patients.Select(p => new LastPatientRow(
            p.FullName,
            p.Sex is { } sex ? _localization.GetEnumLabel($"Gender_{sex}") : noValue,
            p.AgeYears is { } age ? age.ToString("N0", culture) : noValue,
            p.PractitionerName ?? noValue,
            p.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)))];
        HasLastPatients = LastPatients.Count > 0;
    }

    /// <summary>
    /// Tax/CNAS deadlines as received, with the remaining-days text resolved per locale.
    /// Severity thresholds are a readout colour, not a business rule.
    /// </summary>
    private void BuildFiscalDeadlines(IReadOnlyList<FiscalDeadlineDto> deadlines, CultureInfo culture)
    {
        FiscalDeadlines = [.. deadlines.Select(d =>
        {
            // A negative count is shown as its absolute value, so -2 reads as two days overdue.
            string days = d.DaysLeft switch
            {
                0 => _localization.GetString("Dashboard_Fiscal_DueToday"),
                < 0 => _localization.GetFormattedString("Dashboard_Fiscal_Overdue", -d.DaysLeft),
                _ => _localization.GetFormattedString("Dashboard_Fiscal_DaysLeft", d.DaysLeft),
            };
            // Arms are tested in order: overdue, due today and up to 3 days left are Danger; 4 to
            // 7 days are Warning; 8 or more are Neutral.
            var severity = d.DaysLeft switch
            {
                <= DangerDaysThreshold => FiscalDeadlineSeverity.Danger,
                <= WarningDaysThreshold => FiscalDeadlineSeverity.Warning,
                _ => FiscalDeadlineSeverity.Neutral,
            };
            // With a culture passed in, the "/" in this pattern becomes that culture's date
            // separator, unlike the invariant dates elsewhere on this panel.
            return new FiscalDeadlineRow(d.Label, d.DueDate.ToString("dd/MM/yyyy", culture), days, severity);
        })];
        HasFiscalDeadlines = FiscalDeadlines.Count > 0;
    }

    /// <summary>Ticks the clock readout and recounts nothing else.</summary>
    private void OnClockTick(object? sender, EventArgs e) => UpdateClock();

    /// <summary>Reads the local machine clock into the two readouts (never DateTime.Now).</summary>
    private void UpdateClock()
    {
        DateTime now = _clock.LocalNow;
        TimeText = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        DateLongText = now.ToString("D", CultureInfo.CurrentCulture);
    }

    /// <summary>Stamps the last-updated readout with the local machine clock.</summary>
    private void RefreshLastUpdated() =>
        LastUpdatedText = _localization.GetFormattedString(
            "Dashboard_UpdatedAt", _clock.LocalNow.ToString("HH:mm", CultureInfo.InvariantCulture));

    /// <summary>
    /// Builds the monthly calendar — the month title, seven day headers, and a fixed 42-cell
    /// grid (six weeks) covering <see cref="_displayedMonth"/> plus the trailing days of the
    /// previous month and the leading days of the next. No appointment data behind it yet.
    /// </summary>
    private void BuildCalendar()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        DateOnly today = _clock.Today;

        // The DateTime exists only to format the culture's month name and year.
        MonthTitle = new DateTime(_displayedMonth.Year, _displayedMonth.Month, 1, 0, 0, 0, DateTimeKind.Unspecified)
            .ToString("MMMM yyyy", culture);

        var headers = new List<string>(WeekLength);
        // ShortestDayNames always starts at Sunday whatever the culture's first day of week, which
        // matches leadingDays below (DayOfWeek, Sunday = 0), so headers and cells stay aligned.
        for (int i = 0; i < WeekLength; i++) headers.Add(culture.DateTimeFormat.ShortestDayNames[i]);
        DayHeaders = new ObservableCollection<string>(headers);

        var firstOfMonth = new DateOnly(_displayedMonth.Year, _displayedMonth.Month, 1);
        // Example: a month whose 1st is a Wednesday gives 3 leading days, so the grid starts on
        // the Sunday before. At most 6 leading days plus 31 month days is 37, so 42 cells always
        // hold the whole month.
        int leadingDays = (int)firstOfMonth.DayOfWeek; // Sun=0 ... Sat=6, Sunday top-left
        DateOnly gridStart = firstOfMonth.AddDays(-leadingDays);

        var cells = new List<CalendarDayItem>(CalendarCellCount);
        for (int i = 0; i < CalendarCellCount; i++)
        {
            DateOnly date = gridStart.AddDays(i);
            cells.Add(new CalendarDayItem(
                Text: date.Day.ToString(CultureInfo.InvariantCulture),
                IsToday: date == today,
                IsCurrentMonth: date.Month == _displayedMonth.Month,
                IsWeekend: date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday));
        }

        CalendarDays = new ObservableCollection<CalendarDayItem>(cells);
    }

    /// <summary>Color of an act category's wedge/legend swatch.</summary>
    private static SKColor ColorForCategory(ActCategory category) => category switch
    {
        ActCategory.DC => DcColor,
        ActCategory.ODF => OdfColor,
        ActCategory.PARO => ParoColor,
        ActCategory.PATHO => PathoColor,
        ActCategory.Prosthesis => ProsthesisColor,
        ActCategory.Implant => ImplantColor,
        _ => DcColor, // defensive — keeps the switch total.
    };

    [LoggerMessage(Level = LogLevel.Warning, Message = "Chargement du dashboard en echec ({StatusCode})")]
    private partial void LogLoadFailed(int statusCode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Rappels du jour indisponibles ({StatusCode}) — la carte reste vide")]
    private partial void LogTodayRemindersFailed(int statusCode);
}
