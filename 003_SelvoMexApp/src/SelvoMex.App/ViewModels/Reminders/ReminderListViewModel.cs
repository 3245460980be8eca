using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// VM UC M12-rappels — liste consultable et filtrable. Le rôle (admin/secretary)
/// se lit sur la session ; le filtre par catégorie est exclusif. Un rappel lié à
/// une autre fiche ne peut être ni supprimé ni basculé ici.
/// </summary>
public sealed partial class ReminderListViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>,
    IRecipient<ReminderDue>,
    IRecipient<RealtimeReconnectedMessage>
{
    private const string RemindersModule = "M12";

    private readonly IRemindersApiClient _reminders;
    private readonly IReminderNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly ILogger<ReminderListViewModel> _logger;

    private ReminderCategory? _selectedCategory;

    /// <summary>
    /// Garde de réentrance pour <see cref="LoadAsync"/> : évite que les rafales
    /// (<see cref="ReminderDue"/> + <see cref="RealtimeReconnectedMessage"/>)
    /// génèrent plusieurs requêtes HTTP de la même ressource. Si une requête est
    /// déjà en vol quand un nouveau message arrive, on positionne
    /// <see cref="_isLoadQueued"/> au lieu de relancer immédiatement, et
    /// <c>LoadAsync()</c> ré-exécute une unique fois après la fin de la requête
    /// en cours.
    /// </summary>
    private bool _isLoadInFlight;

    private bool _isLoadQueued;

    /// <summary>Émis vers la vue pour ouvrir le sous-formulaire (création si null, modification sinon).</summary>
    public event EventHandler<ReminderRow?>? EditRequested;

    [ObservableProperty]
    public partial ObservableCollection<ReminderRow> Rows { get; set; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditReminderCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteReminderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleDoneCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSourceCommand))]
    public partial ReminderRow? SelectedRow { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ReminderCategoryChip> CategoryFilters { get; set; } = [];

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDueDateFilter))]
    public partial DateTime? DueDateFilter { get; set; }

    /// <summary>Vrai quand une échéance filtre la liste (le bouton d'effacement s'affiche).</summary>
    public bool HasDueDateFilter => DueDateFilter is not null;

    [ObservableProperty]
    public partial bool IncludeDone { get; set; }

    [ObservableProperty]
    public partial int TotalCount { get; set; }

    [ObservableProperty]
    public partial string FooterText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsCategoryFiltered { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; } = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewReminderCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditReminderCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteReminderCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleDoneCommand))]
    public partial bool CanWrite { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    public partial bool CanClear { get; set; }

    [ObservableProperty]
    public partial bool IsDeleteConfirmVisible { get; set; }

    [ObservableProperty]
    public partial string DeleteConfirmTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ErrorMessage { get; set; }

    /// <summary>Diagnostic généré par le source generator <c>LoggerMessage</c>.</summary>
    [LoggerMessage(EventId = 5211, Level = LogLevel.Warning, Message = "Appel M12 refusé : {StatusCode} {ErrorCode}")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);

    public ReminderListViewModel(
        IRemindersApiClient reminders,
        IReminderNavigationService navigation,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<ReminderListViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);
        _reminders = reminders;
        _navigation = navigation;
        _localization = localization;
        _logger = logger;

        // Role and access flags are read once from the session and do not follow a later change of
        // user.
        var isAdmin = session.CurrentUser is { Role: UserRole.Admin };

        var chips = new ObservableCollection<ReminderCategoryChip>();

        var isStaff = session.CurrentUser?.Role is UserRole.Admin or UserRole.Secretary;

        foreach (var chip in ReminderCategoryChip.CreateDefaults(localization, isStaff))
        {
            chips.Add(chip);
        }

        CategoryFilters = chips;

        // Write commands need ReadWrite on module M12. Any other access level leaves the list
        // read-only.
        CanWrite = session.GetAccessLevel(RemindersModule) == AccessLevel.ReadWrite;
        CanClear = isAdmin;

        // Static lambdas capture nothing; the recipient is handed in as r.
        messenger.Register<ReminderListViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<ReminderListViewModel, ReminderDue>(this, static (r, m) => r.Receive(m));
        messenger.Register<ReminderListViewModel, RealtimeReconnectedMessage>(this, static (r, m) => r.Receive(m));
    }

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// Setting the filter to null reloads through OnDueDateFilterChanged.
    /// </summary>
    [RelayCommand]
    private void ClearDueDateFilter() => DueDateFilter = null;

    /// <summary>
    /// A null row tells the view to open the form in creation mode.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void NewReminder() => EditRequested?.Invoke(this, null);

    [RelayCommand(CanExecute = nameof(CanEditReminder))]
    private void EditReminder(ReminderRow? row)
    {
        var target = row ?? SelectedRow;

        if (target is not null)
        {
            EditRequested?.Invoke(this, target);
        }
    }

    private bool CanEditReminder(ReminderRow? row) => CanWrite && (row ?? SelectedRow) is not null;

    [RelayCommand(CanExecute = nameof(CanDeleteReminder))]
    private void DeleteReminder()
    {
        var target = SelectedRow;

        if (target is null)
        {
            return;
        }

        // This only opens the confirmation; the delete itself happens in ConfirmDeleteAsync.
        DeleteConfirmTitle = target.Title;
        IsDeleteConfirmVisible = true;
    }

    /// <summary>
    /// Linked reminders can be neither deleted nor toggled here, and both actions need ReadWrite.
    /// </summary>
    private bool CanDeleteReminder() => CanWrite && SelectedRow is { IsLinked: false };

    [RelayCommand]
    private void CancelDelete()
    {
        IsDeleteConfirmVisible = false;
        DeleteConfirmTitle = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // The delete targets SelectedRow at confirmation time.
        var target = SelectedRow;

        // With no selection the dialog is closed and no call is made.
        if (target is null)
        {
            CancelDelete();
            return;
        }

        IsDeleteConfirmVisible = false;
        DeleteConfirmTitle = string.Empty;
        await ExecuteAsync(() => _reminders.DeleteReminderAsync(target.Id));
    }

    [RelayCommand(CanExecute = nameof(CanToggleDone))]
    private async Task ToggleDoneAsync()
    {
        var target = SelectedRow;

        if (target is null)
        {
            return;
        }

        // The new state is the opposite of IsDone as last loaded.
        await ExecuteAsync(() => _reminders.SetDoneAsync(target.Id, isDone: !target.IsDone));
    }

    private bool CanToggleDone() => CanWrite && SelectedRow is { IsLinked: false };

    [RelayCommand(CanExecute = nameof(CanOpenSource))]
    private void OpenSource()
    {
        var target = SelectedRow;

        if (target is not null)
        {
            _navigation.ShowLinkedEntity(target.LinkedEntityType, target.LinkedEntityId);
        }
    }

    /// <summary>
    /// Opening the source depends only on the navigation service accepting the linked type, not on
    /// CanWrite.
    /// </summary>
    private bool CanOpenSource() =>
        SelectedRow is { } target && _navigation.CanNavigateTo(target.LinkedEntityType);

    [RelayCommand(CanExecute = nameof(CanClear))]
    private Task ClearAsync() => ExecuteAsync(() => _reminders.ClearAsync());

    private async Task LoadAsync()
    {
        if (_isLoadInFlight)
        {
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
                // Reset before each pass so that only requests arriving during it cause another
                // pass.
                _isLoadQueued = false;
                await LoadListAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException exception)
        {
            // An API failure ends the loop, and a pass that was queued is not run.
            ErrorMessage = ReminderText.ResolveError(_localization, exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadListAsync()
    {
        // Unlike the notification center, every filter here is applied by the server, so each
        // filter change needs a reload.
        var rows = await _reminders.GetRemindersAsync(
            _selectedCategory,
            SearchText.Trim() is { Length: > 0 } search ? search : null,
            DueDateFilter is { } date ? DateOnly.FromDateTime(date) : null,
            IncludeDone);
        // Selection is restored by Id on the new rows. A reminder no longer returned leaves
        // SelectedRow null, which disables the selection commands.
        var selectedId = SelectedRow?.Id;
        Rows = new ObservableCollection<ReminderRow>(
            rows.Select(row => ReminderRow.From(_localization, row)));
        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId);
        TotalCount = Rows.Count;
        IsEmpty = Rows.Count == 0;
        FooterText = _localization.GetFormattedString(
            "Reminders_Footer",
            ReminderText.FormatCount(TotalCount));
    }

    private async Task ExecuteAsync(Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await action();
        }
        catch (ApiException exception)
        {
            ErrorMessage = ReminderText.ResolveError(_localization, exception);
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);

            // A failed action skips the reload, so the rows keep their last loaded state.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Le rechargement vit en dehors du bloc try pour que LoadAsync gère
        // ErrorMessage / IsBusy de manière indépendante — sinon une exception
        // levée par LoadAsync pourrait être mal interprétée comme un échec de
        // l'action elle-même.
        await LoadAsync();
    }

    /// <summary>
    /// Each keystroke requests a load. The in-flight guard collapses a burst into the running
    /// request plus one final pass.
    /// </summary>
    partial void OnSearchTextChanged(string value) => _ = LoadAsync();

    partial void OnDueDateFilterChanged(DateTime? value) => _ = LoadAsync();

    partial void OnIncludeDoneChanged(bool value) => _ = LoadAsync();

    [RelayCommand]
    private async Task SelectCategoryAsync(ReminderCategoryChip? chip)
    {
        // A null chip and a chip without a category both mean no category filter.
        if (chip is null || chip.Category is null)
        {
            _selectedCategory = null;
            IsCategoryFiltered = false;
        }
        else if (chip.Category is { } category)
        {
            _selectedCategory = category;
            IsCategoryFiltered = true;
        }

        // With a null chip no chip stays selected, since none matches by reference.
        foreach (var c in CategoryFilters)
        {
            c.IsSelected = ReferenceEquals(c, chip);
        }

        await LoadAsync();
    }

    /// <summary>
    /// Recharge les libellés des pastilles quand la langue change et rafraîchit
    /// <see cref="FooterText"/> — ces valeurs sont calculées en dehors du XAML,
    /// le <c>DynamicResource</c> ne peut donc pas les propager tout seul.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        foreach (var chip in CategoryFilters)
        {
            chip.ApplyLabels(_localization);
        }

        _ = LoadAsync();
    }

    /// <summary>
    /// Un rappel vient d'échoir côté serveur — on recharge la liste pour que la
    /// ligne passe à l'état échu sans attendre une action de l'utilisateur.
    /// </summary>
    public void Receive(ReminderDue message) => _ = LoadAsync();

    /// <summary>
    /// Rétablissement de la connexion temps réel après une coupure — un
    /// <c>ReminderDue</c> survenu pendant la coupure n'a pas pu nous atteindre,
    /// on resynchronise la liste pour rattraper ce qu'on a manqué.
    /// </summary>
    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();
}
