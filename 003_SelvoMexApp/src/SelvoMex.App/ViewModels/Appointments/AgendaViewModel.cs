/*
 * Drives the appointments screen: a day or week agenda grid with a month calendar, plus a list
 * mode, backed by the appointments REST client. Date navigation, mode switches, moves, resizes and
 * status changes end in ReloadAsync, which fetches the current range and then rebuilds settings,
 * practitioner choices, columns and blocks, the calendar and the range text in that order. Moves
 * and status changes reload whether the API accepts or refuses them, then show the refusal again
 * because the reload clears the error. Language changes rebuild the texts from the cached agenda,
 * while appointment-change messages, dialog closes and week-mode practitioner changes refresh only
 * after a first successful load.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Controls.Agenda;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.WaitingRoom;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Vue Rendez-vous (S06) : deux modes exclusifs sur le
/// meme support partage — une agenda visuelle (jour ou semaine) et la liste
/// filtrable. Le nombre de praticiens est tire du contrat agenda lui-meme (RG-M02-013).
/// </summary>
/// <remarks>
/// Le calendrier est un support d'information et de navigation entre dates ; les
/// rendez-vous se saisissent depuis l'agenda et se g&#233;rent depuis l'agenda ou la
/// liste qui renvoie vers ce m&#234;me mode agenda. Une case agenda par
/// praticien/jour, par segment horaire du param&#233;trage :
/// la grille est visuelle (repères de jour/semaine, segments aux dimensions
/// réelles) mais ses cases restent des cellules de tableau et les actions passent
/// par les commandes REST.
///
/// RG-M02-008 : le motif d'annulation est demande des le passage en Annule ; le
/// refus de l'API le redit inline. RG-M02-011 : deplacement/redimensionnement par
/// manipulation directe du bloc. RG-M06-008 : « Ajouter en salle d'attente » est
/// propose dans le menu d'un rendez-vous.
/// </remarks>
public partial class AgendaViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<Domain.Events.AppointmentChanged>
{
    /// <summary>Jours par semaine (grille calendaire).</summary>
    internal const int DaysPerWeek = 7;

    /// <summary>Lignes de calendrier visibles : 6 semaines, 42 cases.</summary>
    internal const int CalendarCellCount = DaysPerWeek * 6;

    /// <summary>
    /// Localization key of the error shown when a cancellation is confirmed with a blank reason;
    /// the next two keys feed the block count text and the label of the Cancelled status filter.
    /// </summary>
    private const string CancelReasonRequiredKey = "ERR_M02_06";
    private const string CountKey = "Appointments_Count";
    private const string ShowCancelledKey = "Appointments_Filter_ShowCancelled";

    /// <summary>En-t&#234;te de colonne agenda : nom praticien (+ sp&#233;cialit&#233;), RG-M02-013.</summary>
    private const string ColumnHeaderKey = "Appointments_Agenda_ColumnHeader";

    private readonly IAppointmentsApiClient _appointments;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<AgendaViewModel> _logger;
    private readonly WaitingRoomAddDialogViewModel _waitingRoomAddDialog;

    /// <summary>
    /// Last agenda returned by the API; it is null until the first successful load, and ApplyAgenda
    /// does nothing while it is null.
    /// </summary>
    private AgendaDto? _agenda;
    /// <summary>
    /// Date the agenda is anchored on: day mode shows it alone, week mode shows the
    /// Sunday-to-Saturday week that contains it, and Previous/Next move it by NavigationStep.
    /// </summary>
    private DateOnly _currentDate;
    /// <summary>
    /// Always the first day of a month; it only drives the mini calendar, so
    /// PreviousMonth/NextMonth change it without reloading, while GoToAsync realigns it with the
    /// new date.
    /// </summary>
    private DateOnly _displayedMonth;
    /// <summary>
    /// Block chosen by RequestCancel, kept until the cancel dialog is closed or the cancellation
    /// succeeds.
    /// </summary>
    private AgendaBlockItem? _blockPendingCancellation;
    /// <summary>
    /// Set after the first successful reload; it guards the refreshes triggered by messages, dialog
    /// close and practitioner changes so they cannot fetch before the screen has loaded.
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// Starts on today's date with the mini calendar on today's month, and builds filters, calendar
    /// and texts before any data arrives so the screen has labels and an empty grid; the first
    /// fetch happens in OnNavigatedToAsync or LoadCommand.
    /// </summary>
    public AgendaViewModel(
        IAppointmentsApiClient appointments,
        IPatientNavigationService navigation,
        LocalizationService localization,
        IClock clock,
        AppointmentDialogViewModel dialog,
        AppointmentsListViewModel list,
        WaitingRoomAddDialogViewModel waitingRoomAddDialog,
        IMessenger messenger,
        ILogger<AgendaViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(list);
        _waitingRoomAddDialog = waitingRoomAddDialog;
        _appointments = appointments;
        _navigation = navigation;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        Dialog = dialog;
        List = list;
        _currentDate = _clock.Today;
        _displayedMonth = new DateOnly(_currentDate.Year, _currentDate.Month, 1);

        List.Attach(Dialog);
        // Watches the dialog so that closing it reloads the agenda, see OnDialogPropertyChanged.
        Dialog.PropertyChanged += OnDialogPropertyChanged;
        BuildStatusFilters();
        BuildCalendar();
        ApplyTexts();
        messenger.Register<AgendaViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));

        // Mises a jour en temps reel (RG-M02-012) : recharge de l'agenda
        // affiche.
        messenger.Register<AgendaViewModel, Domain.Events.AppointmentChanged>(this, (r, m) => r.Receive(m));
    }

    /// <summary>&#201;cran de saisie/&#233;dition, h&#244;te de l'overlay.</summary>
    public AppointmentDialogViewModel Dialog { get; }

    public ObservableCollection<AppointmentStatusFilter> StatusFilters { get; } = new();

    public ObservableCollection<PractitionerOption> Practitioners { get; } = new();

    /// <summary>En-t&#234;tes des 7 jours de la grille, dimanche d'abord.</summary>
    public ObservableCollection<string> CalendarDayHeaders { get; } = new();

    [ObservableProperty]
    public partial ObservableCollection<AgendaColumnItem> Columns { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<AgendaBlockItem> Blocks { get; set; } = new();

    /// <summary>
    /// Changing the selection re-evaluates the status predicates below and the CanExecute of every
    /// command that acts on the selected block.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedBlock), nameof(CanConfirm), nameof(CanHonor),
        nameof(CanMarkNoShow), nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand), nameof(HonorCommand), nameof(MarkNoShowCommand),
        nameof(RequestCancelCommand), nameof(OpenCommand), nameof(OpenPatientFileCommand),
        nameof(AddToWaitingQueueCommand))]
    public partial AgendaBlockItem? SelectedBlock { get; set; }

    /// <summary>
    /// Visible hour range and slot length; these defaults hold until ApplySettings overwrites them
    /// from the agenda settings.
    /// </summary>
    [ObservableProperty]
    public partial int StartHour { get; set; } = 8;

    [ObservableProperty]
    public partial int EndHour { get; set; } = 18;

    [ObservableProperty]
    public partial int SlotMinutes { get; set; } = 15;

    /// <summary>
    /// Current time of day for the grid, set by ApplyAgenda only when a column shows today's date,
    /// otherwise null.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan? CurrentTime { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayMode), nameof(IsWeekMode))]
    public partial AgendaViewMode Mode { get; set; } = AgendaViewMode.Day;

    [ObservableProperty]
    public partial PractitionerOption? SelectedPractitioner { get; set; }

    [ObservableProperty]
    public partial string RangeText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAgendaMode))]
    public partial bool IsListMode { get; set; }

    [ObservableProperty]
    public partial string MonthTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<AgendaCalendarDay> CalendarDays { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<AppointmentRow> DayAppointments { get; set; } = new();

    [ObservableProperty]
    public partial bool HasDayAppointments { get; set; }

    [ObservableProperty]
    public partial string DayCountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsCancelDialogOpen { get; set; }

    [ObservableProperty]
    public partial string CancelMessageText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CancelReason { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>&#201;cran de recherche/filtres avanc&#233;s, h&#244;te de l'overlay.</summary>
    public AppointmentsListViewModel List { get; }

    public bool IsDayMode
    {
        get => Mode == AgendaViewMode.Day;
    }

    public bool IsWeekMode
    {
        get => Mode == AgendaViewMode.Week;
    }

    public bool IsAgendaMode
    {
        get => !IsListMode;
    }

    public bool HasSelectedBlock
    {
        get => SelectedBlock is not null;
    }

    public bool CanConfirm
    {
        get => SelectedBlock is { Status: AppointmentStatus.Planned };
    }

    /// <summary>Honorer : absent, ou planifié/confirmé le jour même (API exigée, RG-M02-009).</summary>
    public bool CanHonor
    {
        // NoShow can be honored on any date; Planned or Confirmed only when the appointment starts
        // on today's date per the clock, so a Confirmed block for tomorrow cannot be honored yet.
        get => SelectedBlock is { } block
               && (block.Status == AppointmentStatus.NoShow
                   || (block.Status is AppointmentStatus.Planned or AppointmentStatus.Confirmed
                       && DateOnly.FromDateTime(block.StartAt) == _clock.Today));
    }

    public bool CanMarkNoShow
    {
        // Both no-show and cancellation are offered only for Planned or Confirmed blocks.
        get => SelectedBlock is { Status: AppointmentStatus.Planned or AppointmentStatus.Confirmed };
    }

    public bool CanCancel
    {
        get => SelectedBlock is { Status: AppointmentStatus.Planned or AppointmentStatus.Confirmed };
    }

    public override Task OnNavigatedToAsync() => ReloadAsync();

    protected override void OnErrorKeyUpdated()
    {
        // Also called after a language change so that an error already shown is translated again.
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    public void Receive(LanguageChangedMessage message)
    {
        // Rebuilds every language-dependent text from the cached agenda without a fetch; status
        // filters keep their selection and the practitioner choice keeps its id.
        BuildStatusFilters();
        BuildPractitioners();
        BuildCalendar();
        ApplyAgenda();
        ApplyTexts();
        OnErrorKeyUpdated();
    }

    /// <summary>Mise a jour en temps reel (RG-M02-012) : l'agenda affiche est recharge.</summary>
    public void Receive(Domain.Events.AppointmentChanged message)
    {
        // Ignored before the first load so a change event cannot trigger a fetch ahead of
        // navigation.
        if (_isLoaded)
        {
            RefreshCommand.Execute(null);
        }
    }

    partial void OnSelectedPractitionerChanged(PractitionerOption? value)
    {
        // Only week mode fetches for one practitioner; day mode shows every returned practitioner
        // as a column, so a selection change needs no reload there.
        if (_isLoaded && IsWeekMode)
        {
            RefreshCommand.Execute(null);
        }
    }

    [RelayCommand]
    private Task LoadAsync() => ReloadAsync();

    [RelayCommand]
    private Task RefreshAsync() => ReloadAsync();

    [RelayCommand]
    private async Task ShowDayModeAsync()
    {
        // Asking for the mode already shown does nothing; otherwise Mode must be set before
        // reloading because CurrentRange and the practitioner filter read it.
        if (Mode == AgendaViewMode.Day)
        {
            return;
        }

        Mode = AgendaViewMode.Day;
        await ReloadAsync();
    }

    [RelayCommand]
    private async Task ShowWeekModeAsync()
    {
        if (Mode == AgendaViewMode.Week)
        {
            return;
        }

        Mode = AgendaViewMode.Week;
        await ReloadAsync();
    }

    [RelayCommand]
    private void ShowAgenda() => IsListMode = false;

    [RelayCommand]
    private void ShowList()
    {
        // The list loads its own data each time it is shown; the agenda data stays as it was.
        IsListMode = true;
        List.LoadCommand.Execute(null);
    }

    /// <summary>
    /// Moves one day back in day mode and seven days in week mode, then reloads.
    /// </summary>
    [RelayCommand]
    private async Task PreviousAsync() => await GoToAsync(_currentDate.AddDays(-NavigationStep()));

    [RelayCommand]
    private async Task NextAsync() => await GoToAsync(_currentDate.AddDays(NavigationStep()));

    [RelayCommand]
    private async Task TodayAsync() => await GoToAsync(_clock.Today);

    [RelayCommand]
    private async Task SelectDayAsync(AgendaCalendarDay? day)
    {
        if (day is not null)
        {
            await GoToAsync(day.Date);
        }
    }

    [RelayCommand]
    private void PreviousMonth()
    {
        // Only browses the mini calendar: the agenda range and data are untouched, so appointment
        // dots on other months come only from the currently loaded range.
        _displayedMonth = _displayedMonth.AddMonths(-1);
        BuildCalendar();
    }

    [RelayCommand]
    private void NextMonth()
    {
        _displayedMonth = _displayedMonth.AddMonths(1);
        BuildCalendar();
    }

    [RelayCommand]
    private void ToggleStatusFilter(AppointmentStatusFilter? filter)
    {
        if (filter is null)
        {
            return;
        }

        // Filtering runs locally on the cached agenda, with no API call.
        filter.IsSelected = !filter.IsSelected;
        ApplyAgenda();
    }

    [RelayCommand]
    private async Task NewAppointmentAsync()
    {
        // Saisie = overlay central, contextualis&#233; par le mode courant :
        // Semaine pr&#233;remplit le praticien de l'agenda semaine.
        int? practitionerId = IsWeekMode ? SelectedPractitioner?.Id : null;
        // Preselects the current date at the opening hour, e.g. StartHour 8 gives 08:00 on
        // _currentDate.
        await Dialog.OpenAsync(startAt: _currentDate.ToDateTime(new TimeOnly(StartHour, 0)),
            practitionerId: practitionerId);
    }

    [RelayCommand]
    private async Task CreateAtSlotAsync(AgendaSlot slot)
    {
        // The slot's column key identifies the column's day and practitioner; a key no longer
        // present in Columns, e.g. after a mode switch, makes the command do nothing.
        AgendaColumnItem? column = ResolveColumn(slot.ColumnKey);
        if (column is null)
        {
            return;
        }

        await Dialog.OpenAsync(
            startAt: column.Date.ToDateTime(TimeOnly.FromTimeSpan(slot.StartTime)),
            practitionerId: column.PractitionerId);
    }

    [RelayCommand]
    private async Task MoveAsync(AgendaMoveRequest? request)
    {
        if (request?.Item is not AgendaBlockItem block)
        {
            return;
        }

        AgendaColumnItem? column = ResolveColumn(request.ColumnKey);
        if (column is null)
        {
            return;
        }

        // The block keeps its duration: a 10:00-10:45 block dropped at 14:15 is saved as
        // 14:15-15:00 on the target column's date and practitioner.
        DateTime startAt = column.Date.ToDateTime(TimeOnly.FromTimeSpan(request.StartTime));
        await SaveScheduleAsync(block, column.PractitionerId, startAt, startAt + (block.EndAt - block.StartAt));
    }

    [RelayCommand]
    private async Task ResizeAsync(AgendaResizeRequest? request)
    {
        if (request?.Item is not AgendaBlockItem block)
        {
            return;
        }

        // Only the end changes, on the start's calendar day: a block starting at 09:00 resized to
        // an EndTime of 10:30 ends at 10:30 the same day, with practitioner and start unchanged.
        await SaveScheduleAsync(block, block.PractitionerId, block.StartAt,
            block.StartAt.Date + request.EndTime);
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync(AgendaBlockItem? block)
    {
        // A block passed from the grid or a menu wins over the current selection; the other
        // per-block commands pick their target the same way.
        AgendaBlockItem? target = block ?? SelectedBlock;
        if (target is null)
        {
            return;
        }

        // L'agenda et la liste sont les deux points d'&#233;dition des
        // rendez-vous : la saisie/&#233;dition est un
        // overlay central, l'agenda visible derri&#232;re.
        await Dialog.OpenForEditAsync(target.Id);
    }

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private void OpenPatientFile(AgendaBlockItem? block)
    {
        AgendaBlockItem? target = block ?? SelectedBlock;
        if (target is not null)
        {
            _navigation.ShowPatient(target.PatientId);
        }
    }

    /// <summary>Ouvre l'ajout en salle d'attente pour le patient du rendez-vous (RG-M06-008).</summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task AddToWaitingQueueAsync(AgendaBlockItem? block)
    {
        AgendaBlockItem? target = block ?? SelectedBlock;
        if (target is not null)
        {
            await _waitingRoomAddDialog.OpenAsync(target.PatientId);
        }
    }

    /// <summary>
    /// These three commands act only on SelectedBlock, and their CanExecute is the matching Can
    /// property, refreshed whenever the selection changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private Task ConfirmAsync() => ChangeStatusAsync(SelectedBlock, AppointmentStatus.Confirmed);

    [RelayCommand(CanExecute = nameof(CanHonor))]
    private Task HonorAsync() => ChangeStatusAsync(SelectedBlock, AppointmentStatus.Honored);

    [RelayCommand(CanExecute = nameof(CanMarkNoShow))]
    private Task MarkNoShowAsync() => ChangeStatusAsync(SelectedBlock, AppointmentStatus.NoShow);

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void RequestCancel(AgendaBlockItem? block)
    {
        AgendaBlockItem? target = block ?? SelectedBlock;
        if (target is null)
        {
            return;
        }

        // Remembers the block and clears the previous reason and error before opening, so a
        // reopened dialog never shows stale input.
        _blockPendingCancellation = target;
        CancelMessageText = _localization.GetFormattedString("Appointments_Cancel_Message",
            target.PatientFullName, AppointmentTextFormatter.FormatDate(target.StartAt) + " " + target.TimeRangeText);
        CancelReason = string.Empty;
        ErrorKey = null;
        IsCancelDialogOpen = true;
    }

    [RelayCommand]
    private void CloseCancelDialog()
    {
        // Dropping the pending block makes a later ConfirmCancelAsync do nothing.
        _blockPendingCancellation = null;
        IsCancelDialogOpen = false;
        ErrorKey = null;
    }

    [RelayCommand]
    private async Task ConfirmCancelAsync()
    {
        AgendaBlockItem? block = _blockPendingCancellation;
        if (block is null)
        {
            return;
        }

        // A blank or whitespace-only reason is refused locally with a localized error and no API
        // call, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(CancelReason))
        {
            ErrorKey = CancelReasonRequiredKey;
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;
            await _appointments.CancelAppointmentAsync(block.Id, CancelReason.Trim());
            LogAppointmentCancelled(block.Id);
            IsCancelDialogOpen = false;
            _blockPendingCancellation = null;
        }
        catch (ApiException ex)
        {
            // On refusal the dialog stays open with the API error shown inline and no reload
            // happens; the agenda reloads only after a successful cancellation.
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await ReloadAsync();
    }

    /// <summary>
    /// True when either the passed block or the selection exists, matching how the commands choose
    /// their target.
    /// </summary>
    private bool CanOpen(AgendaBlockItem? block) => (block ?? SelectedBlock) is not null;

    private int NavigationStep() => IsWeekMode ? DaysPerWeek : 1;

    private void OnDialogPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // L'écran se ferme après chemin abouti : l'agenda (ou sa liste) se
        // recharge pour montrer le rendez-vous enregistré.
        if (e.PropertyName == nameof(AppointmentDialogViewModel.IsOpen) && !Dialog.IsOpen && _isLoaded)
        {
            RefreshCommand.Execute(null);
        }
    }

    private async Task GoToAsync(DateOnly date)
    {
        _currentDate = date;
        // Realigns the mini calendar with the month of the new date before reloading.
        _displayedMonth = new DateOnly(date.Year, date.Month, 1);
        await ReloadAsync();
    }

    /// <summary>RG-M02-011 : deplacement/redimensionnement valide ; refus affiche apres rechargement.</summary>
    private async Task SaveScheduleAsync(AgendaBlockItem block, int practitionerId, DateTime startAt, DateTime endAt)
    {
        // A refusal is held here because ReloadAsync clears ErrorKey; the reload runs whether or
        // not the update succeeded, so a refused move puts the block back at its server position.
        string? refusalKey = null;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            // Patient and reminder choice are carried over from the block unchanged; only
            // practitioner, start and end come from the caller.
            await _appointments.UpdateAppointmentAsync(block.Id, new UpdateAppointmentRequest(
                block.PatientId, practitionerId, startAt, endAt, null, block.ReminderOptIn, false));
            LogAppointmentMoved(block.Id);
        }
        catch (ApiException ex)
        {
            refusalKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        await ReloadAsync();
        RestoreRefusal(refusalKey);
    }

    private async Task ChangeStatusAsync(AgendaBlockItem? block, AppointmentStatus newStatus)
    {
        if (block is null)
        {
            return;
        }

        // Same pattern as SaveScheduleAsync: reload in every case, then show the refusal again.
        string? refusalKey = null;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            await _appointments.ChangeStatusAsync(block.Id, new ChangeAppointmentStatusRequest(newStatus));
            LogStatusChanged(block.Id, newStatus);
        }
        catch (ApiException ex)
        {
            refusalKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        await ReloadAsync();
        RestoreRefusal(refusalKey);
    }

    private void RestoreRefusal(string? refusalKey)
    {
        // A null key leaves whatever ReloadAsync set, including a reload error; a non-null refusal
        // replaces it.
        if (refusalKey is not null)
        {
            ErrorKey = refusalKey;
        }
    }

    private async Task ReloadAsync()
    {
        (DateOnly from, DateOnly to) = CurrentRange();
        try
        {
            IsBusy = true;
            ErrorKey = null;
            _agenda = await _appointments.GetAgendaAsync(from, to,
                IsWeekMode ? SelectedPractitioner?.Id : null);
            _isLoaded = true;

            // Order matters: settings fix the hour grid, BuildPractitioners runs before
            // ApplyAgenda because BuildWeekColumns reads SelectedPractitioner, and BuildCalendar
            // follows the fetch so its appointment dots use the new data.
            ApplySettings(_agenda.Settings);
            BuildPractitioners();
            ApplyAgenda();
            BuildCalendar();
            ApplyTexts();
        }
        catch (ApiException ex)
        {
            // On failure the previous agenda and grid stay displayed with the error, and a failed
            // first load leaves _isLoaded false.
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Fen&#234;tre affich&#233;e : un jour, ou semaine dimanche-samedi.</summary>
    private (DateOnly From, DateOnly To) CurrentRange()
    {
        if (!IsWeekMode)
        {
            return (_currentDate, _currentDate);
        }

        // DayOfWeek counts Sunday as 0, so this steps back to the Sunday on or before the current
        // date: a Wednesday goes back three days, and the range ends on the Saturday six days
        // later.
        DateOnly monday = _currentDate.AddDays(-(int)_currentDate.DayOfWeek);
        return (monday, monday.AddDays(DaysPerWeek - 1));
    }

    private void ApplySettings(AgendaSettingsDto settings)
    {
        // A slot length of zero or less is raised to 1 minute.
        SlotMinutes = Math.Max(1, settings.SlotMinutes);
        StartHour = settings.OpeningTime.Hour;
        // A closing time with minutes rounds the end hour up, capped at 24: 18:30 gives 19 and
        // 23:45 gives 24, while 18:00 stays 18.
        EndHour = settings.ClosingTime.Minute > 0
            ? Math.Min(24, settings.ClosingTime.Hour + 1)
            : settings.ClosingTime.Hour;
    }

    private void ApplyAgenda()
    {
        if (_agenda is not { } agenda)
        {
            return;
        }

        // Statuses whose filter is selected; appointments with any other status are hidden from
        // both the grid and the day list.
        HashSet<AppointmentStatus> visibleStatuses = StatusFilters
            .Where(filter => filter.IsSelected)
            .Select(filter => filter.Status)
            .ToHashSet();

        List<AgendaColumnItem> columnItems = IsWeekMode
            ? BuildWeekColumns(agenda)
            : BuildDayColumns(agenda);

        // Columns are replaced by a new collection rather than cleared, which raises a single
        // property change for the grid.
        Columns = new ObservableCollection<AgendaColumnItem>(columnItems);

        // Selection survives the rebuild by id: if the same appointment is still visible its new
        // block is reselected, otherwise the selection becomes null.
        int? selectedId = SelectedBlock?.Id;
        // Appointments without a matching column are dropped because ToBlock returns null for
        // them.
        List<AgendaBlockItem> blocks = agenda.Appointments
            .Where(appointment => visibleStatuses.Contains(appointment.Status))
            .Select(appointment => ToBlock(appointment, columnItems))
            .Where(block => block is not null)
            .Select(block => block!)
            .OrderBy(block => block.StartAt)
            .ToList();

        Blocks = new ObservableCollection<AgendaBlockItem>(blocks);
        SelectedBlock = Blocks.FirstOrDefault(block => block.Id == selectedId);
        IsEmpty = blocks.Count == 0;

        // La petite liste du jour : les rendez-vous visibles du jour
        // courant, Annule inclus si le filtre le montre, par ordre chronologique.
        List<AppointmentRow> dayRows = agenda.Appointments
            .Where(appointment => visibleStatuses.Contains(appointment.Status))
            .Where(appointment => DateOnly.FromDateTime(appointment.StartAt) == _currentDate)
            .OrderBy(appointment => appointment.StartAt)
            .Select(ToRow)
            .ToList();
        DayAppointments = new ObservableCollection<AppointmentRow>(dayRows);
        HasDayAppointments = dayRows.Count > 0;
        DayCountText = _localization.GetFormattedString("Appointments_Side_TodayCount",
            dayRows.Count.ToString("N0", CultureInfo.CurrentCulture));

        CountText = _localization.GetFormattedString(CountKey,
            blocks.Count.ToString("N0", CultureInfo.CurrentCulture));
        DateOnly today = _clock.Today;
        // The current-time line is only set when a column shows today's date.
        CurrentTime = columnItems.Exists(column => column.Date == today) ? _clock.LocalNow.TimeOfDay : null;
    }

    private AppointmentRow ToRow(AppointmentListItemDto appointment) => AppointmentTextFormatter.ToRow(_localization, appointment);

    /// <summary>Bloc d'un rendez-vous, dans la colonne de son praticien et de son jour ; aucun hors des colonnes affichées.</summary>
    private AgendaBlockItem? ToBlock(AppointmentListItemDto appointment, List<AgendaColumnItem> columns)
    {
        // Matching uses the practitioner and the start date; an appointment whose practitioner or
        // day has no column gets no block.
        DateOnly day = DateOnly.FromDateTime(appointment.StartAt);
        AgendaColumnItem? column = columns.FirstOrDefault(c => c.PractitionerId == appointment.PractitionerId && c.Date == day);
        return column is null
            ? null
            : new AgendaBlockItem(
                appointment.Id,
                column.Key,
                appointment.PatientId,
                appointment.PractitionerId,
                appointment.StartAt,
                appointment.EndAt,
                appointment.PatientFullName,
                AppointmentTextFormatter.FormatOptional(_localization, appointment.Reason),
                AppointmentTextFormatter.FormatTimeRange(_localization, appointment.StartAt, appointment.EndAt),
                appointment.Status,
                AppointmentTextFormatter.FormatStatus(_localization, appointment.Status),
                appointment.PractitionerColorHex,
                appointment.TreatmentSessionId is not null,
                appointment.ReminderOptIn);
    }

    private List<AgendaColumnItem> BuildDayColumns(AgendaDto agenda)
    {
        // Day mode: one column per returned practitioner on the current date, keyed by
        // practitioner id; the header adds the specialty only when it is not blank.
        return agenda.Practitioners
            .Select(practitioner => new AgendaColumnItem(
                practitioner.Id, practitioner.Id, _currentDate,
                string.IsNullOrWhiteSpace(practitioner.Specialty)
                    ? practitioner.FullName
                    : _localization.GetFormattedString(ColumnHeaderKey, practitioner.FullName, practitioner.Specialty),
                practitioner.ColorHex))
            .ToList();
    }

    private List<AgendaColumnItem> BuildWeekColumns(AgendaDto agenda)
    {
        // Week mode uses one practitioner: the selected one if the agenda lists it, otherwise the
        // first; with no practitioner the columns use id 0 and an empty colour.
        PractitionerDto? practitioner = agenda.Practitioners
            .FirstOrDefault(p => p.Id == SelectedPractitioner?.Id)
            ?? (agenda.Practitioners.Count > 0 ? agenda.Practitioners[0] : null);
        CultureInfo culture = CultureInfo.CurrentCulture;

        // Seven columns from agenda.From, keyed by their date, so column keys are DateOnly values
        // here and ints in day mode.
        return Enumerable.Range(0, DaysPerWeek)
            .Select(offset => agenda.From.AddDays(offset))
            .Select(date => new AgendaColumnItem(
                date, practitioner?.Id ?? 0, date,
                _localization.GetFormattedString(ColumnHeaderKey,
                    culture.DateTimeFormat.GetDayName(date.DayOfWeek),
                    AppointmentTextFormatter.FormatDate(date)),
                practitioner?.ColorHex ?? string.Empty))
            .ToList();
    }

    private void BuildStatusFilters()
    {
        // Keeps each status's previous selection across a rebuild; statuses seen for the first
        // time are selected, except Cancelled, so cancelled appointments start hidden.
        Dictionary<AppointmentStatus, bool> previousSelection = StatusFilters
            .ToDictionary(filter => filter.Status, filter => filter.IsSelected);

        StatusFilters.Clear();
        foreach (AppointmentStatus status in Enum.GetValues<AppointmentStatus>())
        {
            bool isSelected = previousSelection.TryGetValue(status, out bool selected)
                ? selected
                : status != AppointmentStatus.Cancelled;
            // The Cancelled filter is labelled with the show-cancelled text, the other filters
            // with their status name.
            string label = status == AppointmentStatus.Cancelled
                ? _localization.GetString(ShowCancelledKey)
                : AppointmentTextFormatter.FormatStatus(_localization, status);
            StatusFilters.Add(new AppointmentStatusFilter(status, label, isSelected));
        }
    }

    private void BuildPractitioners()
    {
        int? previousId = SelectedPractitioner?.Id;

        List<PractitionerOption> options = (_agenda?.Practitioners ?? Array.Empty<PractitionerDto>())
            .Select(practitioner => new PractitionerOption(practitioner.Id, practitioner.FullName, practitioner.ColorHex))
            .ToList();

        // When a load returns at most one practitioner while the picker already holds several, the
        // existing options are kept and only the selection is resolved again, so neither the
        // picker nor the list's practitioners shrink.
        if (options.Count <= 1 && Practitioners.Count > 1)
        {
            SelectedPractitioner = ResolvePractitioner(previousId);
            return;
        }

        Practitioners.Clear();
        foreach (PractitionerOption option in options)
        {
            Practitioners.Add(option);
        }

        // Assigning a different option while loaded in week mode triggers another reload through
        // OnSelectedPractitionerChanged.
        SelectedPractitioner = ResolvePractitioner(previousId);
        List.SetPractitioners(options);
    }

    private void BuildCalendar()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        MonthTitle = new DateTime(_displayedMonth.Year, _displayedMonth.Month, 1)
            .ToString("MMMM yyyy", culture);

        CalendarDayHeaders.Clear();
        for (int i = 0; i < DaysPerWeek; i++)
        {
            // ShortestDayNames starts with Sunday, matching grid rows that start on Sunday.
            CalendarDayHeaders.Add(culture.DateTimeFormat.ShortestDayNames[i]);
        }

        // Dots only mark days of the currently loaded range, since _agenda holds only that range.
        HashSet<DateOnly> daysWithAppointments = (_agenda?.Appointments ?? Array.Empty<AppointmentListItemDto>())
            .Select(appointment => DateOnly.FromDateTime(appointment.StartAt))
            .ToHashSet();

        DateOnly firstDay = new(_displayedMonth.Year, _displayedMonth.Month, 1);
        // The first cell is the Sunday on or before the 1st; a month starting on a Thursday begins
        // four days earlier, and 42 cells always cover the whole month.
        DateOnly firstCell = firstDay.AddDays(-(int)firstDay.DayOfWeek);
        List<AgendaCalendarDay> cells = new(CalendarCellCount);
        for (int i = 0; i < CalendarCellCount; i++)
        {
            DateOnly cellDate = firstCell.AddDays(i);
            cells.Add(new AgendaCalendarDay(
                cellDate, cellDate.Day.ToString(CultureInfo.InvariantCulture),
                IsToday: cellDate == _clock.Today,
                IsSelected: cellDate == _currentDate,
                cellDate.Month == _displayedMonth.Month,
                IsWeekend: cellDate.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday,
                HasAppointments: daysWithAppointments.Contains(cellDate)));
        }

        CalendarDays = new ObservableCollection<AgendaCalendarDay>(cells);
    }

    private void ApplyTexts()
    {
        (DateOnly from, DateOnly to) = CurrentRange();
        // Week mode shows the Sunday-to-Saturday bounds through a formatted range text; day mode
        // shows the single date.
        RangeText = IsWeekMode
            ? _localization.GetFormattedString("Appointments_Agenda_WeekRange",
                AppointmentTextFormatter.FormatDate(from), AppointmentTextFormatter.FormatDate(to))
            : AppointmentTextFormatter.FormatDate(from);
    }

    private AgendaColumnItem? ResolveColumn(object? columnKey)
    {
        // Keys are boxed ints or DateOnly values, so object Equals compares them by value, and a
        // key from the other mode finds no column.
        return Columns.FirstOrDefault(column => Equals(column.Key, columnKey));
    }

    private PractitionerOption? ResolvePractitioner(int? practitionerId)
    {
        // Falls back to the first option when the id is null or no longer listed, and to null when
        // the list is empty.
        return Practitioners.FirstOrDefault(option => option.Id == practitionerId)
               ?? (Practitioners.Count > 0 ? Practitioners[0] : null);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message =
            "Rendez-vous {AppointmentId} deplace depuis l'agenda (RG-M02-011)")]
    private partial void LogAppointmentMoved(int appointmentId);

    [LoggerMessage(Level = LogLevel.Information,
        Message =
            "Rendez-vous {AppointmentId} passe au statut {NewStatus}")]
    private partial void LogStatusChanged(int appointmentId, AppointmentStatus newStatus);

    [LoggerMessage(Level = LogLevel.Information,
        Message =
            "Rendez-vous {AppointmentId} annule avec motif (RG-M02-008)")]
    private partial void LogAppointmentCancelled(int appointmentId);

    /// <summary>
    /// Every ApiException catch in this class logs through this warning with the HTTP status and
    /// error code.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message =
            "Appel API agenda en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
