/*
 * Drives the waiting room screen for one day's queue: it pulls a day snapshot from the waiting
 * queue API, turns its entries into numbered queue rows and history rows, and exposes commands
 * that call, start, finish, remove, flag, reorder or settle entries. Every mutating command runs
 * through ExecuteAsync, which applies the day snapshot the server returns and shows a toast, or on
 * an API error reloads and then restores that error. Reloads from commands, messenger messages and
 * the add dialog closing are serialized by two flags, so overlapping triggers collapse into one
 * extra pull. Two dispatcher timers refresh elapsed waiting times and hide toasts.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.WaitingQueue;
using SelvoMex.Domain.Events;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.WaitingRoom;

public partial class WaitingRoomViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<WaitingQueueChanged>,
    IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Period of the timer that recomputes the live waiting time of queue rows.
    /// </summary>
    internal const int WaitingTimeRefreshSeconds = 30;
    internal const int ToastSeconds = 4;

    private const string CountKey = "WaitingRoom_Count";
    /// <summary>
    /// Error code that marks a failure as a lost connection; it is compared ordinally and sets
    /// IsOffline rather than only reporting an error.
    /// </summary>
    private const string NetworkErrorKey = "ERR_NET_01";

    private readonly IWaitingQueueApiClient _waitingQueue;
    private readonly IPatientNavigationService _navigation;
    private readonly IAppNavigationService _appNavigation;
    private readonly LocalizationService _localization;
    private readonly WorkstationContext _workstation;
    private readonly IClock _clock;
    private readonly ILogger<WaitingRoomViewModel> _logger;
    private readonly DispatcherTimer _waitingTimeTimer;
    private readonly DispatcherTimer _toastTimer;

    /// <summary>
    /// Last day snapshot applied; null until a pull or command succeeds, and ApplyDayContent does
    /// nothing while it is null.
    /// </summary>
    private WaitingQueueDayDto? _day;
    /// <summary>
    /// Date being shown; navigation sets it before a pull, and ApplyDay then replaces it with the
    /// date the server reports.
    /// </summary>
    private DateOnly _currentDate;
    /// <summary>
    /// Row chosen by RequestRemove and waiting for confirmation; cleared when the dialog is closed
    /// or confirmed.
    /// </summary>
    private WaitingQueueRow? _entryPendingRemoval;
    /// <summary>
    /// Becomes true after the first successful pull and is never reset, so messenger messages and
    /// the add dialog only trigger reloads once the screen has shown data.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Server local time minus local time when the last snapshot was applied; with the server at
    /// 10:00:30 and the machine at 10:00:00 it is +30 s, added to the local clock when computing
    /// waiting times.
    /// </summary>
    private TimeSpan _clockOffset;
    /// <summary>
    /// Together with _isPullQueued, this keeps at most one GetDayAsync request running; a request
    /// made meanwhile only sets the queued flag.
    /// </summary>
    private bool _isPullInFlight;
    private bool _isPullQueued;

    public WaitingRoomViewModel(
        IWaitingQueueApiClient waitingQueue,
        IPatientNavigationService navigation,
        IAppNavigationService appNavigation,
        LocalizationService localization,
        WorkstationContext workstation,
        IClock clock,
        WaitingRoomAddDialogViewModel addDialog,
        IMessenger messenger,
        ILogger<WaitingRoomViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(addDialog);

        _waitingQueue = waitingQueue;
        _navigation = navigation;
        _appNavigation = appNavigation;
        _localization = localization;
        _workstation = workstation;
        _clock = clock;
        _logger = logger;
        AddDialog = addDialog;
        // Provisional date until the first snapshot arrives with the server's own date.
        _currentDate = _clock.Today;

        // DispatcherTimer ticks on the dispatcher thread, so the tick handlers can update bound
        // rows directly.
        _waitingTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(WaitingTimeRefreshSeconds) };
        _waitingTimeTimer.Tick += OnWaitingTimeTick;
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ToastSeconds) };
        _toastTimer.Tick += OnToastTick;

        // Fills the labels before any data arrives, so the count shows zero rather than an empty
        // string.
        ApplyTexts();
        // Static lambdas capture nothing; the recipient is passed back in, and each message type
        // goes to its matching Receive overload.
        messenger.Register<WaitingRoomViewModel, LanguageChangedMessage>(this, static (recipient, message) => recipient.Receive(message));
        messenger.Register<WaitingRoomViewModel, WaitingQueueChanged>(this, static (recipient, message) => recipient.Receive(message));
        messenger.Register<WaitingRoomViewModel, RealtimeReconnectedMessage>(this, static (recipient, message) => recipient.Receive(message));
    }

    public WaitingRoomAddDialogViewModel AddDialog { get; }

    [ObservableProperty]
    private ObservableCollection<WaitingQueueRow> entries = new();

    [ObservableProperty]
    private ObservableCollection<WaitingQueueRow> history = new();

    /// <summary>
    /// Commands resolve a null parameter to this selection, so each selection change re-evaluates
    /// their CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(
        nameof(CallCommand),
        nameof(ReturnToWaitingCommand),
        nameof(StartCommand),
        nameof(FinishCommand),
        nameof(RequestRemoveCommand),
        nameof(ToggleEmergencyCommand),
        nameof(OpenPatientFileCommand),
        nameof(MoveUpCommand),
        nameof(MoveDownCommand))]
    private WaitingQueueRow? selectedEntry;

    [ObservableProperty]
    private string dateText = string.Empty;

    [ObservableProperty]
    private string countText = string.Empty;

    /// <summary>
    /// Set from the server's day snapshot; changing it flips CanWrite and re-evaluates every write
    /// command, while opening a patient file stays available.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanWrite))]
    [NotifyCanExecuteChangedFor(
        nameof(AddCommand),
        nameof(RequestSettleCommand),
        nameof(CallCommand),
        nameof(ReturnToWaitingCommand),
        nameof(StartCommand),
        nameof(FinishCommand),
        nameof(RequestRemoveCommand),
        nameof(ToggleEmergencyCommand),
        nameof(MoveUpCommand),
        nameof(MoveDownCommand),
        nameof(ReorderCommand))]
    private bool isReadOnly;

    [ObservableProperty]
    private string readOnlyNoticeText = string.Empty;

    [ObservableProperty]
    private bool isQueueEmpty = true;

    [ObservableProperty]
    private bool isHistoryEmpty = true;

    [ObservableProperty]
    private bool isOffline;

    [ObservableProperty]
    private string offlineNoticeText = string.Empty;

    [ObservableProperty]
    private bool isRemoveDialogOpen;

    [ObservableProperty]
    private string removeMessageText = string.Empty;

    [ObservableProperty]
    private bool isSettleDialogOpen;

    [ObservableProperty]
    private string settleMessageText = string.Empty;

    [ObservableProperty]
    private bool isToastVisible;

    [ObservableProperty]
    private string toastText = string.Empty;

    [ObservableProperty]
    private string? errorText;

    public bool CanWrite => !IsReadOnly;

    /// <summary>
    /// Any role other than Reception counts as a chair workstation; only these may call or start a
    /// patient.
    /// </summary>
    public bool IsChairWorkstation => _workstation.Role != WorkstationRole.Reception;

    protected override void OnErrorKeyUpdated()
    {
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    public void Receive(LanguageChangedMessage message)
    {
        // Rows carry localized status and tooltip texts built in ToRow, so the cached snapshot is
        // rebuilt rather than only the labels.
        ApplyTexts();
        ApplyDayContent();
        OnErrorKeyUpdated();
    }

    public void Receive(WaitingQueueChanged message)
    {
        if (_isLoaded)
        {
            // Fire-and-forget; ApiException is caught inside LoadDayAsync and shown through
            // ErrorKey.
            _ = ReloadAsync();
        }
    }

    public void Receive(RealtimeReconnectedMessage message)
    {
        // The flag is cleared at once; the following pull sets it again if the network error
        // persists.
        IsOffline = false;
        if (_isLoaded)
        {
            _ = ReloadAsync();
        }
    }

    [RelayCommand]
    private async Task LoadedAsync()
    {
        // The handler reloads the queue when the add dialog closes; Unloaded removes it so a
        // hidden screen stops reacting.
        AddDialog.PropertyChanged += OnAddDialogPropertyChanged;
        _waitingTimeTimer.Start();
        await ReloadAsync();
    }

    [RelayCommand]
    private void Unloaded()
    {
        AddDialog.PropertyChanged -= OnAddDialogPropertyChanged;
        _waitingTimeTimer.Stop();
        _toastTimer.Stop();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await ReloadAsync();
        // LoadDayAsync clears ErrorKey at its start and sets it only on failure, so the toast
        // appears only after a successful pull.
        if (ErrorKey is null)
        {
            ShowToast("WaitingRoom_Toast_Refreshed");
        }
    }

    [RelayCommand]
    private void ShowTicketDisplay()
    {
        _appNavigation.ShowTicketDisplay();
    }

    [RelayCommand]
    private Task PreviousDayAsync()
    {
        return GoToAsync(_currentDate.AddDays(-1));
    }

    [RelayCommand]
    private Task NextDayAsync()
    {
        // Forward navigation stops at today: from today or any later date the target is today,
        // while PreviousDayAsync has no lower bound.
        return GoToAsync(_currentDate >= _clock.Today ? _clock.Today : _currentDate.AddDays(1));
    }

    [RelayCommand]
    private Task TodayAsync()
    {
        return GoToAsync(_clock.Today);
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private Task AddAsync()
    {
        // The queue is not reloaded here; OnAddDialogPropertyChanged reloads it when the dialog's
        // IsOpen turns false.
        return AddDialog.OpenAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCall))]
    private async Task CallAsync(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return;
        }

        await ExecuteAsync(
            () => _waitingQueue.CallAsync(target.Id, CancellationToken.None),
            "WaitingRoom_Toast_Called");

        // Logged only when the call succeeded, since ExecuteAsync leaves ErrorKey null only on
        // success.
        if (ErrorKey is null)
        {
            LogPatientCalled(target.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanReturnToWaiting))]
    private async Task ReturnToWaitingAsync(WaitingQueueRow? row)
    {
        await ChangeStatusAsync(row, WaitingStatus.Waiting, "WaitingRoom_Toast_ReturnedToWaiting");
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return;
        }

        // The consultation view opens only if the server accepted the status change.
        await ChangeStatusAsync(target, WaitingStatus.InConsultation, "WaitingRoom_Toast_Started");
        if (ErrorKey is null)
        {
            _navigation.ShowPatientForConsultation(target.PatientId, target.Id);
        }
    }

    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishAsync(WaitingQueueRow? row)
    {
        await ChangeStatusAsync(row, WaitingStatus.Done, "WaitingRoom_Toast_Done");
    }

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RequestRemove(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return;
        }

        _entryPendingRemoval = target;
        RemoveMessageText = _localization.GetFormattedString("WaitingRoom_Remove_Message", target.PatientFullName);
        // Clears any earlier error so it does not sit beside the confirmation dialog.
        ErrorKey = null;
        IsRemoveDialogOpen = true;
    }

    [RelayCommand]
    private void CloseRemoveDialog()
    {
        _entryPendingRemoval = null;
        IsRemoveDialogOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmRemoveAsync()
    {
        var target = _entryPendingRemoval;
        if (target is null)
        {
            return;
        }

        // The pending row is cleared before the await, so a second confirmation during the request
        // finds null and returns.
        _entryPendingRemoval = null;
        IsRemoveDialogOpen = false;
        await ChangeStatusAsync(target, WaitingStatus.Removed, "WaitingRoom_Toast_Removed");
    }

    [RelayCommand(CanExecute = nameof(CanToggleEmergency))]
    private async Task ToggleEmergencyAsync(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return;
        }

        // The requested value is the opposite of the row's current flag, and it also picks which
        // toast is shown.
        var isEmergency = !target.IsEmergency;
        await ExecuteAsync(
            () => _waitingQueue.ChangeEmergencyAsync(
                target.Id,
                new ChangeWaitingEmergencyRequest(isEmergency),
                CancellationToken.None),
            isEmergency ? "WaitingRoom_Toast_EmergencyOn" : "WaitingRoom_Toast_EmergencyOff");
    }

    [RelayCommand(CanExecute = nameof(CanOpenPatientFile))]
    private void OpenPatientFile(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        if (target is not null)
        {
            _navigation.ShowPatient(target.PatientId);
        }
    }

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private Task MoveUpAsync(WaitingQueueRow? row)
    {
        return MoveAsync(row, -1);
    }

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private Task MoveDownAsync(WaitingQueueRow? row)
    {
        return MoveAsync(row, +1);
    }

    [RelayCommand(CanExecute = nameof(CanReorder))]
    private Task ReorderAsync(RowReorderRequest? request)
    {
        // A drag-and-drop request whose item is not a queue row is ignored and completes at once.
        return request?.Item is WaitingQueueRow row ? ApplyOrderAsync(row, request.InsertIndex) : Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanSettle))]
    private void RequestSettle()
    {
        // The count in the message is the number of rows currently in the queue.
        SettleMessageText = _localization.GetFormattedString(
            "WaitingRoom_Settle_Message",
            WaitingRoomTextFormatter.FormatCount(Entries.Count));
        ErrorKey = null;
        IsSettleDialogOpen = true;
    }

    [RelayCommand]
    private void CloseSettleDialog()
    {
        IsSettleDialogOpen = false;
    }

    [RelayCommand]
    private async Task SettleDoneAsync()
    {
        IsSettleDialogOpen = false;
        // Sends no explicit targets, leaving the outcome to the server's handling of a null target
        // list.
        await ExecuteAsync(
            () => _waitingQueue.SettleAsync(
                new SettleWaitingQueueRequest(null),
                CancellationToken.None),
            "WaitingRoom_Toast_Settled");
    }

    [RelayCommand]
    private async Task SettleRemovedAsync()
    {
        IsSettleDialogOpen = false;
        // Every row still in the queue is sent with the Removed status in a single request.
        var targets = Entries
            .Select(row => new SettleWaitingQueueTargetDto(row.Id, WaitingStatus.Removed))
            .ToList();
        await ExecuteAsync(
            () => _waitingQueue.SettleAsync(new SettleWaitingQueueRequest(targets), CancellationToken.None),
            "WaitingRoom_Toast_Settled");
    }

    [RelayCommand]
    private void DismissToast()
    {
        _toastTimer.Stop();
        IsToastVisible = false;
    }

    private bool CanCall(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        // Called rows may be called again; the workstation must be a chair and the day writable.
        return IsChairWorkstation && target is { Status: WaitingStatus.Waiting or WaitingStatus.Called } && CanWrite;
    }

    private bool CanReturnToWaiting(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        return target is { Status: WaitingStatus.Called } && CanWrite;
    }

    private bool CanStart(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        return IsChairWorkstation && target is { Status: WaitingStatus.Called } && CanWrite;
    }

    private bool CanFinish(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        return target is { Status: WaitingStatus.InConsultation } && CanWrite;
    }

    private bool CanRemove(WaitingQueueRow? row)
    {
        var target = Resolve(row);
        return target is { Status: WaitingStatus.Waiting or WaitingStatus.Called } && CanWrite;
    }

    private bool CanToggleEmergency(WaitingQueueRow? row)
    {
        return Resolve(row) is not null && CanWrite;
    }

    private bool CanOpenPatientFile(WaitingQueueRow? row)
    {
        return Resolve(row) is not null;
    }

    private bool CanMoveUp(WaitingQueueRow? row)
    {
        // IndexOf returns -1 for a null or unknown row, so only rows below the first can move up.
        return CanWrite && IndexOf(Resolve(row)) > 0;
    }

    private bool CanMoveDown(WaitingQueueRow? row)
    {
        var index = IndexOf(Resolve(row));
        // The row must be in the queue and not the last one.
        return CanWrite && index >= 0 && index < Entries.Count - 1;
    }

    private bool CanSettle()
    {
        return CanWrite && Entries.Count > 0;
    }

    private bool CanReorder(RowReorderRequest? request)
    {
        return CanWrite && request is not null;
    }

    private WaitingQueueRow? Resolve(WaitingQueueRow? row)
    {
        // An explicit command parameter wins over the selected row.
        return row ?? SelectedEntry;
    }

    private int IndexOf(WaitingQueueRow? row)
    {
        return row is null ? -1 : Entries.IndexOf(row);
    }

    private Task ChangeStatusAsync(WaitingQueueRow? row, WaitingStatus newStatus, string toastKey)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return Task.CompletedTask;
        }

        return ExecuteAsync(
            () => _waitingQueue.ChangeStatusAsync(
                target.Id,
                new ChangeWaitingStatusRequest(newStatus),
                CancellationToken.None),
            toastKey);
    }

    /// <summary>
    /// Converts a one-step move into ApplyOrderAsync's insert index, which counts gaps before
    /// removal: with [A, B, C], moving B up gives index 0 and [B, A, C], and moving B down gives
    /// index 3, which ApplyOrderAsync turns into position 2 and [A, C, B].
    /// </summary>
    private Task MoveAsync(WaitingQueueRow? row, int offset)
    {
        var target = Resolve(row);
        if (target is null)
        {
            return Task.CompletedTask;
        }

        var from = Entries.IndexOf(target);
        var destination = from + offset;
        if (from < 0 || destination < 0 || destination >= Entries.Count)
        {
            return Task.CompletedTask;
        }

        return ApplyOrderAsync(target, offset < 0 ? destination : destination + 1);
    }

    private async Task ApplyOrderAsync(WaitingQueueRow target, int insertIndex)
    {
        // Works on entry ids, with insertIndex a gap position from 0 to Count in the list before
        // the target is taken out.
        var order = Entries.Select(entry => entry.Id).ToList();
        var from = order.IndexOf(target.Id);
        if (from < 0 || insertIndex < 0 || insertIndex > order.Count)
        {
            return;
        }

        // An index past the source shifts down by one because removing the target closes its gap;
        // for B at 1 in [A, B, C], both 1 and 2 map to 1, so dropping a row beside itself sends
        // nothing.
        var to = insertIndex > from ? insertIndex - 1 : insertIndex;
        if (to == from)
        {
            return;
        }

        order.RemoveAt(from);
        order.Insert(to, target.Id);

        // The server receives the complete new order, not just the moved entry.
        await ExecuteAsync(
            () => _waitingQueue.ReorderAsync(new ReorderWaitingQueueRequest(order), CancellationToken.None),
            "WaitingRoom_Toast_Reordered");
    }

    /// <summary>
    /// On success the server's returned snapshot replaces the local one and the method returns
    /// without an extra pull; exceptions other than ApiException are not caught here.
    /// </summary>
    private async Task ExecuteAsync(Func<Task<WaitingQueueDayDto>> action, string toastKey)
    {
        string? refusalKey = null;
        try
        {
            IsBusy = true;
            ErrorKey = null;
            ApplyDay(await action());
            IsOffline = false;
            ShowToast(toastKey);
            return;
        }
        catch (ApiException exception)
        {
            // Kept aside because the reload below clears ErrorKey before pulling.
            refusalKey = exception.ErrorCode;
            IsOffline = string.Equals(exception.ErrorCode, NetworkErrorKey, StringComparison.Ordinal);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }

        // Resynchronizes the rows with the server after a refused or failed change, then puts the
        // original error back over whatever the reload left.
        await ReloadAsync();
        ErrorKey = refusalKey;
    }

    private async Task GoToAsync(DateOnly date)
    {
        // Set before the pull so LoadDayAsync requests this date and can notice a later change.
        _currentDate = date;
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // While a pull runs, the call only marks another pull as needed and returns at once,
        // without waiting for fresh data.
        if (_isPullInFlight)
        {
            _isPullQueued = true;
            return;
        }

        _isPullInFlight = true;
        try
        {
            // Repeats while requests arrived during the await, so any number of them costs one
            // further pull.
            do
            {
                _isPullQueued = false;
                await LoadDayAsync();
            }
            while (_isPullQueued);
        }
        finally
        {
            // Reset in finally so an unexpected exception does not block every later pull.
            _isPullInFlight = false;
        }
    }

    private async Task LoadDayAsync()
    {
        try
        {
            IsBusy = true;
            ErrorKey = null;
            var requested = _currentDate;
            // Today is requested with a null date; other days are sent explicitly.
            var date = _currentDate == _clock.Today ? (DateOnly?)null : _currentDate;
            var day = await _waitingQueue.GetDayAsync(date, CancellationToken.None);
            // A response is dropped if the date changed while waiting; the queued pull then
            // fetches the newer date.
            if (_currentDate == requested)
            {
                ApplyDay(day);
            }
            IsOffline = false;
            // Set even when the response was dropped, since the request itself succeeded.
            _isLoaded = true;
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            IsOffline = string.Equals(exception.ErrorCode, NetworkErrorKey, StringComparison.Ordinal);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ApplyDay(WaitingQueueDayDto day)
    {
        _day = day;
        // The server's date replaces the requested one, so the title follows what was actually
        // returned.
        _currentDate = day.Date;
        IsReadOnly = day.IsReadOnly;
        // Recomputed at each snapshot so waiting times follow the server clock rather than the
        // local one.
        _clockOffset = day.ServerNowLocal - _clock.LocalNow;
        ApplyDayContent();
        // Runs after the date and snapshot are stored because the date and count labels read them.
        ApplyTexts();
    }

    private void ApplyDayContent()
    {
        var day = _day;
        if (day is null)
        {
            return;
        }

        // Rows are rebuilt as new objects, so the selection is restored by id; it becomes null if
        // the entry left the queue.
        var selectedId = SelectedEntry?.Id;
        // Queue rows are numbered from 1 in server order; history rows get position 0 and no rank
        // text.
        Entries = new ObservableCollection<WaitingQueueRow>(
            day.Entries.Select((entry, index) => ToRow(entry, index + 1)));
        History = new ObservableCollection<WaitingQueueRow>(
            day.History.Select(entry => ToRow(entry, 0)));
        SelectedEntry = Entries.FirstOrDefault(row => row.Id == selectedId);
        IsQueueEmpty = Entries.Count == 0;
        IsHistoryEmpty = History.Count == 0;
        // RequestSettle depends on Entries.Count, which none of the property attributes notify.
        RequestSettleCommand.NotifyCanExecuteChanged();
        RefreshWaitingTimes();
    }

    /// <summary>
    /// Builds a display row from an entry; a ticket number of zero or less and a missing
    /// appointment both produce empty text.
    /// </summary>
    private WaitingQueueRow ToRow(WaitingQueueEntryDto entry, int position)
    {
        var row = new WaitingQueueRow(
            entry.Id,
            entry.PatientId,
            entry.PatientFullName,
            entry.PatientPhone,
            entry.ArrivalAt,
            WaitingRoomTextFormatter.FormatTime(entry.ArrivalAt),
            entry.Status,
            WaitingRoomTextFormatter.FormatStatus(_localization, entry.Status),
            entry.IsEmergency,
            position > 0 ? WaitingRoomTextFormatter.FormatRank(position) : string.Empty,
            entry.TicketNumber > 0 ? WaitingRoomTextFormatter.FormatRank(entry.TicketNumber) : string.Empty,
            entry.AppointmentStartAt is { } appointmentStart
                ? _localization.GetFormattedString(
                    "WaitingRoom_Queue_AppointmentLinked",
                    WaitingRoomTextFormatter.FormatTime(appointmentStart))
                : string.Empty,
            WaitingRoomTextFormatter.FormatOptionalTime(entry.DoneAt));

        // History rows get a fixed duration from arrival to DoneAt, or zero when DoneAt is
        // missing; queue rows get live times from RefreshWaitingTimes.
        if (position == 0)
        {
            ApplyWaitingTime(row, (entry.DoneAt ?? entry.ArrivalAt) - entry.ArrivalAt);
        }

        return row;
    }

    private void OnWaitingTimeTick(object? sender, EventArgs e)
    {
        RefreshWaitingTimes();
    }

    internal void TickWaitingTimes()
    {
        RefreshWaitingTimes();
    }

    private void RefreshWaitingTimes()
    {
        // Only queue rows are refreshed; history durations stay as computed in ToRow.
        var serverNow = _clock.LocalNow + _clockOffset;
        foreach (var row in Entries)
        {
            ApplyWaitingTime(row, serverNow - row.ArrivalAt);
        }
    }

    private void ApplyWaitingTime(WaitingQueueRow row, TimeSpan elapsed)
    {
        // Danger is checked before warning, and a missing snapshot or a threshold of zero disables
        // that level; with warning 15 and danger 30, 20 minutes gives Warning and 30 minutes gives
        // Danger.
        var thresholds = _day?.Settings;
        var dangerMinutes = thresholds?.DangerThresholdMinutes ?? 0;
        var warningMinutes = thresholds?.WarningThresholdMinutes ?? 0;
        var severity = dangerMinutes > 0 && elapsed.TotalMinutes >= dangerMinutes
            ? WaitingTimeSeverity.Danger
            : warningMinutes > 0 && elapsed.TotalMinutes >= warningMinutes
                ? WaitingTimeSeverity.Warning
                : WaitingTimeSeverity.Normal;

        row.WaitingTimeText = WaitingRoomTextFormatter.FormatWaitingTime(elapsed);
        row.WaitingTimeSeverity = severity;
        row.WaitingTimeToolTip = severity switch
        {
            WaitingTimeSeverity.Danger => _localization.GetFormattedString(
                "WaitingRoom_Queue_WaitingTimeDangerTooltip",
                WaitingRoomTextFormatter.FormatCount(dangerMinutes)),
            WaitingTimeSeverity.Warning => _localization.GetFormattedString(
                "WaitingRoom_Queue_WaitingTimeWarningTooltip",
                WaitingRoomTextFormatter.FormatCount(warningMinutes)),
            _ => _localization.GetString("WaitingRoom_Queue_WaitingTimeTooltip"),
        };
    }

    private void ApplyTexts()
    {
        DateText = WaitingRoomTextFormatter.FormatDate(_currentDate);
        // The count comes from the server's WaitingCount, not from the number of rows.
        CountText = _localization.GetFormattedString(CountKey, WaitingRoomTextFormatter.FormatCount(_day?.WaitingCount ?? 0));
        ReadOnlyNoticeText = _localization.GetString("WaitingRoom_Date_ReadOnlyNotice");
        OfflineNoticeText = _localization.GetString("WaitingRoom_Offline_Notice");
    }

    private void ShowToast(string messageKey)
    {
        ToastText = _localization.GetString(messageKey);
        IsToastVisible = true;
        // Stopping first restarts the countdown, so a new toast stays visible for the full four
        // seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        DismissToast();
    }

    private void OnAddDialogPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the transition to closed triggers a reload, and only once the screen has loaded
        // data.
        if (e.PropertyName == nameof(WaitingRoomAddDialogViewModel.IsOpen) && !AddDialog.IsOpen && _isLoaded)
        {
            _ = ReloadAsync();
        }
    }

    /// <summary>
    /// Source-generated logging; the successful call log records only the entry id, and the failure
    /// log records the HTTP status and error code.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Entree de file {EntryId} appelee (RG-M03-008)")]
    private partial void LogPatientCalled(int entryId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API salle d'attente en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
