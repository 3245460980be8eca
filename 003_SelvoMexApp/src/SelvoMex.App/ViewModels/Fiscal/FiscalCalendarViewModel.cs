/*
 * View model for a yearly fiscal calendar screen: it fetches one year's events from the fiscal
 * API, groups them into month rows, builds a status summary with the next pending due date, and
 * fills a 42-cell month grid that marks dates carrying events. Loading, generating and toggling
 * all end in ReloadAsync, which caches the DTO in _calendar and hands it to Apply, which rebuilds
 * the list, summary and grid together. The grid month lives apart in _calendarAnchor, so month
 * navigation only redraws from the cached DTO while year navigation refetches. A language change
 * re-applies the cached DTO without a network call. Generate, toggle-done and lead-day saves
 * return early unless the current user is an admin.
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
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Calendrier fiscal annuel (module M06 — REQ-M06-08, FR-06-08). La liste mensuelle est doublée
/// d'une grille : les échéances apparaissent sur leur date. « Générer le calendrier » repart d'un
/// calcul neuf — les échéances sont régénérables à volonté (RG-M06-17).
/// </summary>
public sealed partial class FiscalCalendarViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Six rows of seven days: the widest month, 31 days starting on a Saturday, needs 6 + 31 = 37
    /// cells, so 42 always fits.
    /// </summary>
    private const int CalendarCellCount = 42;

    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<FiscalCalendarViewModel> _logger;

    /// <summary>
    /// Null until the first successful fetch; Receive and BuildCalendar reuse it instead of calling
    /// the API again.
    /// </summary>
    private FiscalCalendarDto? _calendar;
    /// <summary>
    /// Always the first day of a month, since every assignment builds day 1 or adds whole months to
    /// it; it may drift into another year than Year, and then only the loaded calendar's events are
    /// marked.
    /// </summary>
    private DateOnly _calendarAnchor;

    [ObservableProperty] private int year;
    [ObservableProperty] private string yearText = string.Empty;
    [ObservableProperty] private ObservableCollection<FiscalMonthGroup> months = [];
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private bool hasProfile;
    [ObservableProperty] private string regimeText = string.Empty;
    [ObservableProperty] private string summaryText = string.Empty;
    [ObservableProperty] private string nextEventText = string.Empty;
    [ObservableProperty] private string noticeText = string.Empty;
    [ObservableProperty] private string errorText = string.Empty;

    [ObservableProperty] private string calendarTitle = string.Empty;
    [ObservableProperty] private ObservableCollection<string> dayHeaders = [];
    [ObservableProperty] private ObservableCollection<FiscalCalendarDay> calendarDays = [];

    public FiscalCalendarViewModel(
        IFiscalApiClient fiscal,
        FiscalEventDialogViewModel eventDialog,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalCalendarViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(eventDialog);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);

        _fiscal = fiscal;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;
        EventDialog = eventDialog;

        // The grid opens on the current month of the current year.
        var today = clock.Today;
        Year = today.Year;
        _calendarAnchor = new DateOnly(today.Year, today.Month, 1);

        // Fire-and-forget reload after a manual save; LoadAsync catches ApiException itself, so a
        // failure lands in ErrorText rather than being lost.
        eventDialog.Saved += (_, _) => _ = LoadAsync();
        // The handler gets the recipient as r, so the lambda does not capture this.
        messenger.Register<FiscalCalendarViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    /// <summary>Boîte « Saisir manuellement » (F-M06-09), incluse dans l'écran.</summary>
    public FiscalEventDialogViewModel EventDialog { get; }

    /// <summary>Lecture seule : « Générer limitée à l'admin » (RG-M06-02). Boutons masqués.</summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Admin;

    /// <summary>Le calcul suppose un profil fiscal (FR-06-06).</summary>
    public bool CanGenerate => CanEdit && HasProfile;

    public override Task OnNavigatedToAsync() => LoadAsync();

    public void Receive(LanguageChangedMessage message)
    {
        // Nothing to redraw before the first load; afterwards re-applying reformats month titles,
        // day headers and labels in the new CurrentCulture.
        if (_calendar is not null)
        {
            Apply(_calendar);
        }
    }

    [RelayCommand] private Task PreviousYearAsync() => ShiftYearAsync(-1);
    [RelayCommand] private Task NextYearAsync() => ShiftYearAsync(+1);

    [RelayCommand]
    private void PreviousCalendarMonth() => ShiftCalendar(-1);

    [RelayCommand]
    private void NextCalendarMonth() => ShiftCalendar(+1);

    [RelayCommand]
    private void AddEvent()
    {
        ErrorText = string.Empty;
        EventDialog.OpenForCreate(Year);
    }

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // Guards direct command execution even when the button is hidden.
        if (!CanGenerate)
        {
            return;
        }

        IsBusy = true;
        ErrorText = string.Empty;
        NoticeText = string.Empty;
        try
        {
            var result = await _fiscal.GenerateCalendarAsync(new GenerateCalendarRequest(Year));

            // RG-M06-17 : régénérer peut, de source, ne rien changer — le dire plutôt que ne rien faire.
            NoticeText = result.CreatedCount == 0
                ? _localization.GetString("Fiscal_Calendar_GenerateNothing")
                : _localization.GetFormattedString("Fiscal_Calendar_GenerateDone", result.CreatedCount);

            LogGenerated(Year, result.CreatedCount);
            // Reload stays inside the try so a failed refetch is reported the same way as a failed
            // generation.
            await ReloadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogCallFailed(Year, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleDoneAsync(FiscalEventRow? row)
    {
        if (row is null || !CanEdit)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            // Sends the opposite of the row's current state; a full reload follows because the
            // summary counts, overdue flags and grid all depend on status.
            await _fiscal.SetEventDoneAsync(row.Id, !row.IsDone);
            await ReloadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogCallFailed(Year, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task SaveLeadDaysAsync(FiscalEventRow? row)
    {
        if (row is null || !CanEdit)
        {
            return;
        }

        // Parses invariantly with an optional sign: "12" and "-3" pass, "1 2" or "abc" show the
        // error; no range is checked here.
        if (!int.TryParse(row.LeadDaysText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M12_03");
            return;
        }

        ErrorText = string.Empty;
        try
        {
            var updated = await _fiscal.UpdateEventAsync(row.Id, new UpdateFiscalEventRequest(days));
            // Only the edited row is refreshed from the server response; the summary and grid are
            // not rebuilt.
            row.Apply(updated, _localization);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogCallFailed(Year, ex.ErrorCode);
        }
    }

    private async Task ShiftYearAsync(int direction)
    {
        Year += direction;
        NoticeText = string.Empty;
        // Keeps the grid month but moves it into the new Year, e.g. anchor March 2024, next year
        // gives March 2025, even if month navigation had left the anchor in another year.
        _calendarAnchor = new DateOnly(Year, _calendarAnchor.Month, 1);
        await LoadAsync();
    }

    private void ShiftCalendar(int direction)
    {
        _calendarAnchor = _calendarAnchor.AddMonths(direction);
        BuildCalendar();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            await ReloadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogCallFailed(Year, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReloadAsync()
    {
        // Cached before Apply so later language changes and grid navigation redraw from it.
        _calendar = await _fiscal.GetCalendarAsync(Year);
        Apply(_calendar);
    }

    private void Apply(FiscalCalendarDto calendar)
    {
        // Zero-padded to four digits, e.g. 987 becomes "0987".
        YearText = calendar.Year.ToString("0000", CultureInfo.InvariantCulture);

        HasProfile = calendar.HasProfile;
        // CanGenerate derives from HasProfile, so its change must be raised by hand for bindings
        // to update.
        OnPropertyChanged(nameof(CanGenerate));

        // Any regime other than SimplifiedReal falls back to the Ifu label.
        RegimeText = _localization.GetString(calendar.Regime == TaxRegime.SimplifiedReal
            ? "Fiscal_Regime_SimplifiedReal"
            : "Fiscal_Regime_Ifu");

        IsEmpty = calendar.Events.Count == 0;

        var grouped = new ObservableCollection<FiscalMonthGroup>();
        // Sorting by Id after date gives same-day events a stable order; groups are keyed on the
        // month's first day, e.g. due dates 2024-03-15 and 2024-03-31 both fall under 2024-03-01.
        foreach (var group in calendar.Events.OrderBy(e => e.DueDate).ThenBy(e => e.Id)
                     .GroupBy(e => new DateOnly(e.DueDate.Year, e.DueDate.Month, 1))
                     .OrderBy(group => group.Key))
        {
            var rows = new ObservableCollection<FiscalEventRow>();
            foreach (var e in group)
            {
                rows.Add(FiscalEventRow.From(e, _localization));
            }

            var title = group.Key.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            // A month is flagged when at least one of its events is overdue.
            grouped.Add(new FiscalMonthGroup(title, rows, group.Any(e => e.Status == FiscalEventStatus.Overdue)));
        }

        // The whole collection is replaced, so bindings see one property change rather than one
        // per added group.
        Months = grouped;
        ApplySummary(calendar);
        BuildCalendar();
    }

    /// <summary>Compteur « N fait · M à venir · K en retard » et prochaine date d'échéance.</summary>
    private void ApplySummary(FiscalCalendarDto calendar)
    {
        var done = calendar.Events.Count(e => e.Status == FiscalEventStatus.Done);
        var overdue = calendar.Events.Count(e => e.Status == FiscalEventStatus.Overdue);
        // Everything neither done nor overdue counts as upcoming, e.g. 10 events with 3 done and 2
        // overdue gives 5; the format arguments go overdue, upcoming, done.
        var upcoming = calendar.Events.Count - done - overdue;
        SummaryText = _localization.GetFormattedString("Fiscal_Calendar_Summary", overdue, upcoming, done);

        var today = _clock.Today;
        // Skips done events and dates before today; among equal dates the stable sort keeps the
        // events' original order.
        var next = calendar.Events
            .Where(e => e.Status != FiscalEventStatus.Done && e.DueDate >= today)
            .OrderBy(e => e.DueDate)
            .FirstOrDefault();

        NextEventText = next is null
            ? string.Empty
            : _localization.GetFormattedString(
                "Fiscal_Calendar_Next",
                FiscalEventRow.PickTitle(next, _localization),
                next.DueDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
    }

    private void BuildCalendar()
    {
        var culture = CultureInfo.CurrentCulture;
        CalendarTitle = _calendarAnchor.ToString("MMMM yyyy", culture);

        var headers = new ObservableCollection<string>();
        // .NET day-name arrays are indexed by DayOfWeek starting at Sunday, which matches the
        // Sunday-aligned grid below.
        foreach (var name in culture.DateTimeFormat.ShortestDayNames)
        {
            headers.Add(name);
        }

        DayHeaders = headers;

        // Maps each due date to whether any event on it is overdue; empty when no calendar has
        // loaded yet.
        var byDate = (_calendar?.Events ?? [])
            .GroupBy(e => e.DueDate)
            .ToDictionary(group => group.Key, group => group.Any(e => e.Status == FiscalEventStatus.Overdue));

        // Début de grille au dimanche, 42 cases : six semaines pour tous les mois.
        var start = _calendarAnchor.AddDays(-(int)_calendarAnchor.DayOfWeek);
        var today = _clock.Today;
        var cells = new List<FiscalCalendarDay>(CalendarCellCount);
        // Example: anchor 2024-03-01 is a Friday (DayOfWeek 5), so the grid starts at 2024-02-25
        // and ends 41 days later on 2024-04-06.
        for (var i = 0; i < CalendarCellCount; i++)
        {
            var date = start.AddDays(i);
            // The overdue flag is only meaningful when the date was found, hence the combined
            // condition below.
            var hasEvent = byDate.TryGetValue(date, out var overdue);
            // In-month compares month numbers only, so leading and trailing days of the
            // neighbouring months render as outside the anchor month.
            cells.Add(new FiscalCalendarDay(
                date.Day.ToString(CultureInfo.CurrentCulture),
                date == today,
                date.Month == _calendarAnchor.Month,
                hasEvent,
                hasEvent && overdue));
        }

        // Filled off to the side and assigned once so the grid view rebinds a single time.
        var collection = new ObservableCollection<FiscalCalendarDay>();
        foreach (var cell in cells)
        {
            collection.Add(cell);
        }

        CalendarDays = collection;
    }

    /// <summary>
    /// Written for every caught ApiException, with the displayed year and the API error code.
    /// </summary>
    [LoggerMessage(EventId = 6525, Level = LogLevel.Warning, Message = "Appel du calendrier fiscal {Year} refusé ({ErrorCode})")]
    private partial void LogCallFailed(int year, string errorCode);

    /// <summary>
    /// Records how many events a generation created, including zero.
    /// </summary>
    [LoggerMessage(EventId = 6527, Level = LogLevel.Information, Message = "Calendrier fiscal {Year} généré : {CreatedCount} échéance(s) créée(s)")]
    private partial void LogGenerated(int year, int createdCount);
}
