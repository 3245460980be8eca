using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// M12 — le centre de notifications (01_Specifications/09_ux/features/19, §11) : la
/// cloche avec son point rouge, puis une fenêtre volante. Il tient le bouton filtré
/// par profil (RG-M12-015), le compteur des « en attente » et la liste filtrable
/// (RG-M12-001). Cliquer une notification la marque lue puis emprunte le chemin de
/// navigation commun de M12 — le centre de notifications sait seulement
/// <em>demander</em> (M12 dépend de M4, pas de M5/M6/M7/M9 — plan du module §1).
/// </summary>
public sealed partial class NotificationCenterViewModel
    : ViewModelBase,
        IRecipient<LanguageChangedMessage>,
        IRecipient<ReminderDue>,
        IRecipient<RealtimeReconnectedMessage>
{
    private readonly IRemindersApiClient _reminders;
    private readonly IReminderNavigationService _navigation;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;
    private readonly ILogger<NotificationCenterViewModel> _logger;

    /// <summary>La liste complète — la vue est filtrable localement, un seul appel au chargement.</summary>
    private IReadOnlyList<NotificationRow> _allRows = [];

    private ReminderCategory? _selectedCategory;

    [ObservableProperty]
    public partial bool IsFlyoutOpen { get; set; }

    [ObservableProperty]
    public partial bool IsStartupDialogOpen { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<NotificationRow> Rows { get; set; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    [NotifyCanExecuteChangedFor(nameof(SnoozeCommand))]
    [NotifyCanExecuteChangedFor(nameof(DismissCommand))]
    public partial NotificationRow? SelectedRow { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ReminderCategoryChip> CategoryFilters { get; set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TitleText))]
    public partial int BadgeCount { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; } = true;

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    public NotificationCenterViewModel(
        IRemindersApiClient reminders,
        IReminderNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<NotificationCenterViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _reminders = reminders;
        _navigation = navigation;
        _session = session;
        _localization = localization;
        _logger = logger;

        // The chip set is fixed here: the CanSeeTax flag is read from the role at construction and
        // is not recomputed later.
        CategoryFilters = [.. ReminderCategoryChip.CreateDefaults(localization, CanSeeTax(session))];

        messenger.Register<LanguageChangedMessage>(this);
        messenger.Register<ReminderDue>(this);
        messenger.Register<RealtimeReconnectedMessage>(this);
    }

    /// <summary>« Notifications (N) » ou simplement « Notifications » (RG-M12-001).</summary>
    public string TitleText => BadgeCount != 0
        ? _localization.GetFormattedString("Reminders_Notifications_TitleCount", ReminderText.FormatCount(BadgeCount))
        : _localization.GetString("Reminders_Notifications_Title");

    /// <summary>
    /// « Tout effacer » se masque pour un médecin — « ce bouton ne s'affiche que pour
    /// l'admin ; le masquage ne remplace pas le contrôle » (plan du module §19).
    /// </summary>
    public bool CanClear =>
        _session.CurrentUser is { } user && user.Role == UserRole.Admin;

    /// <summary>
    /// Premier chargement, puis, au tout premier démarrage à une date de connexion
    /// donnée, le dialogue de startup — (RG-M12-017) : il n'y a de récidive que si la
    /// liste montre au moins une non-lue, et il se rejoue à chaque nouvelle connexion.
    /// </summary>
    public async Task StartAsync()
    {
        // Loading comes first because BadgeCount, tested below, only gets its value from the
        // server list.
        await LoadAsync();

        var loginAt = _session.LoginAtLocal;
        // Returns only when the dialog was already offered for this same login time. A new
        // LoginAtLocal value offers it again, so two StartAsync calls after one login open it at
        // most once.
        if (_hasOfferedOnce && _offeredForLogin == loginAt)
            return;

        // With nothing pending the flags stay unset, so a later StartAsync for the same login
        // still offers the dialog if notifications have arrived since.
        if (BadgeCount > 0)
        {
            _hasOfferedOnce = true;
            _offeredForLogin = loginAt;
            IsStartupDialogOpen = true;

            LogStartupDialogOpened(BadgeCount);
        }
    }

    private bool _hasOfferedOnce;
    private DateTime? _offeredForLogin;

    [RelayCommand]
    private void ToggleFlyout() => IsFlyoutOpen = !IsFlyoutOpen;

    [RelayCommand]
    private void Close()
    {
        IsFlyoutOpen = false;
        IsStartupDialogOpen = false;
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private void SelectCategory(ReminderCategoryChip chip)
    {
        if (chip is null) return;

        // A chip whose Category is null clears the filter.
        _selectedCategory = chip.Category;
        foreach (var candidate in CategoryFilters)
            candidate.IsSelected = ReferenceEquals(candidate, chip);
        ApplyFilter();
    }

    /// <summary>Marque lue (RG-M12-007) — ni snoozée, ni écartée.</summary>
    [RelayCommand]
    private async Task MarkReadAsync(NotificationRow? row)
    {
        var target = row ?? SelectedRow;
        // Rows already read make no server call.
        if (target is null || !target.IsUnread) return;

        await ExecuteAsync(() => _reminders.MarkReadAsync(target.Id));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task SnoozeAsync(SnoozeDuration duration)
    {
        var target = SelectedRow;
        if (target is null) return;

        await ExecuteAsync(() => _reminders.SnoozeAsync(target.Id, duration));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task DismissAsync()
    {
        var target = SelectedRow;
        if (target is null) return;

        await ExecuteAsync(() => _reminders.DismissAsync(target.Id));
    }

    [RelayCommand]
    private Task MarkAllReadAsync() =>
        ExecuteAsync(() => _reminders.MarkAllReadAsync());

    [RelayCommand(CanExecute = nameof(CanClear))]
    private Task ClearAsync() =>
        ExecuteAsync(() => _reminders.ClearAsync());

    /// <summary>
    /// Marque la notification lue, ferme le centre puis demande la navigation vers
    /// l'entité liée.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync(NotificationRow? row)
    {
        var target = row ?? SelectedRow;
        if (target is null || !target.CanOpen) return;

        // The write and the reload that follows it are awaited before the flyout closes and
        // navigation starts.
        await MarkReadAsync(target);
        Close();

        _navigation.ShowLinkedEntity(target.LinkedEntityType!, target.LinkedEntityId!);
    }

    /// <summary>La liste complète des rappels (RG-M12-002) — dans la zone de contenu.</summary>
    [RelayCommand]
    private void ManageReminders()
    {
        Close();
        _navigation.ShowReminders();
    }

    private bool HasSelection() => SelectedRow is not null;

    private bool CanOpen(NotificationRow? row)
    {
        var target = row ?? SelectedRow;
        return target is not null && target.CanOpen;
    }

    /// <summary>
    /// Garde contre deux rafraîchissements côte à côte — par exemple un
    /// <see cref="ReminderDue"/> reçu alors qu'un chargement est déjà en cours : la
    /// demande est mémorisée et rejouée une fois le chargement terminé.
    /// </summary>
    private bool _isLoadInFlight;
    private bool _isLoadQueued;

    private async Task LoadAsync()
    {
        // Pas de session, pas d'appel.
        if (!_session.IsAuthenticated)
            return;

        // Any number of requests during a load set the same flag, so they collapse into a single
        // extra pass.
        if (_isLoadInFlight)
        {
            // Quelqu'un demande un rechargement alors qu'un autre est déjà en cours :
            // on le mémorise et on le fait passer juste après, sans parallélisme.
            _isLoadQueued = true;
            return;
        }

        _isLoadInFlight = true;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            do
            {
                // Cleared before each pass so that only requests arriving during that pass cause
                // another one.
                _isLoadQueued = false;
                await LoadListAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // An API failure ends the loop, and a pass that was queued is not run.
            ErrorMessage = ReminderText.ResolveError(_localization, ex);

            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadListAsync()
    {
        var list = await _reminders.GetNotificationsAsync(unreadOnly: false);
        // Rows carry text built with the current localization, which is why a language change
        // reloads the list.
        _allRows = [.. list.Items.Select(item => NotificationRow.From(_localization, item))];
        BadgeCount = list.BadgeCount;

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Selection is kept by Id across the rebuild. If the selected row is gone or filtered out,
        // SelectedRow becomes null.
        var selectedId = SelectedRow?.Id;
        // Filtering is local on _allRows, so changing category makes no server call.
        Rows = _selectedCategory is { } category
            ? [.. _allRows.Where(row => row.Category == category)]
            : [.. _allRows];

        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId);
        IsEmpty = Rows.Count == 0;
    }

    /// <summary>Exécute une action d'écriture puis recharge la liste depuis le serveur.</summary>
    private async Task ExecuteAsync(Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            ErrorMessage = ReminderText.ResolveError(_localization, ex);

            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
            // On failure the list is not reloaded and keeps its last server state.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after the finally has reset IsBusy, so LoadAsync sets its own busy and error state.
        await LoadAsync();
    }

    partial void OnSelectedRowChanged(NotificationRow? value)
    {
        // « Marquer lue à l'ouverture » (plan du module §11) — cliquer une
        // notification revient au même (RG-M12-007).
        if (value is null || !value.IsUnread) return;
        // ApplyFilter rebuilds the rows after every reload and reassigns SelectedRow with a new
        // instance of the same Id. Without this Id check, each reload of a still-unread selected
        // row would send another mark-read and trigger another reload.
        if (_lastMarkReadRequestedId == value.Id) return;

        _lastMarkReadRequestedId = value.Id;
        // Fire-and-forget, because the change handler cannot await.
        _ = MarkReadAsync(value);
    }

    private int? _lastMarkReadRequestedId;

    // RG-M12-015
    private static bool CanSeeTax(ISessionService session) =>
        session.CurrentUser?.Role is UserRole.Admin or UserRole.Secretary;

    public void Receive(LanguageChangedMessage message)
    {
        foreach (var chip in CategoryFilters)
            chip.ApplyLabels(_localization);

        // TitleText is computed from localized strings, so nothing else raises its change.
        OnPropertyChanged(nameof(TitleText));
        _ = LoadAsync();
    }

    public void Receive(ReminderDue message)
    {
        ArgumentNullException.ThrowIfNull(message);

        LogReminderDueReceived(message.ReminderId, message.Category);
        _ = LoadAsync();
    }

    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();

    [LoggerMessage(EventId = 5201, Level = LogLevel.Warning, Message = "Appel M12 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string? errorCode);

    [LoggerMessage(EventId = 5202, Level = LogLevel.Information, Message = "Rappel {ReminderId} signalé dû ({Category}) par le balayage")]
    private partial void LogReminderDueReceived(int reminderId, ReminderCategory category);

    [LoggerMessage(EventId = 5203, Level = LogLevel.Information, Message = "Centre de notifications ouvert à la connexion : {BadgeCount} en attente (RG-M12-017)")]
    private partial void LogStartupDialogOpened(int badgeCount);
}
