/*
 * Backs the SMS journal screen. It loads a filtered list of messages from the SMS API client, maps
 * each returned row into a display row, and keeps the status chips, footer, empty flag and
 * provider flag in step with the last response. Navigation, refresh, chip selection, an accepted
 * retry, a language change, a status-change message and a realtime reconnect all go through one
 * load routine. That routine never runs two requests at once and makes one more pass if calls
 * arrive meanwhile. Compose and templates are only raised as events for the owning page to handle.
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
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>Module 13/1 - Journal des SMS (WPF_NAVIGATION_AND_WIREFRAMES, 13/1_journal_sms).
/// Liste filtree ; tout le filtrage cote serveur (regles metier sur l'API).
/// Compose/Modeles sont des dialogues modaux, pas des entrees permanentes (13/6) ; la page
/// les ouvre via des evenements que <see cref="SmsPageViewModel"/> transmet.
/// Telephone/nom/message proviennent du serveur et ne sont jamais transformes localement.</summary>
public sealed partial class SmsJournalViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>, IRecipient<SmsStatusChanged>, IRecipient<RealtimeReconnectedMessage>
{
    /// <summary>
    /// Module key passed to the session to read the access level; only ReadWrite enables writing.
    /// </summary>
    private const string SmsModule = "M13";

    private readonly ISmsApiClient _sms;
    private readonly LocalizationService _localization;
    private readonly ILogger<SmsJournalViewModel> _logger;
    /// <summary>
    /// Status filter sent to the server on every load; it stays null until a chip is selected.
    /// </summary>
    private SmsStatus? _selectedStatus;
    /// <summary>
    /// The in-flight guard and the queued flag work together: while a load runs, later calls only
    /// set the queued flag, and the running loop makes another pass.
    /// </summary>
    private bool _isLoadInFlight;
    private bool _isLoadQueued;

    [ObservableProperty] private ObservableCollection<SmsRow> rows = new();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private SmsRow? selectedRow;
    [ObservableProperty] private ObservableCollection<SmsStatusChip> statusFilters = new();
    [ObservableProperty] private string searchText = string.Empty;
    [ObservableProperty] private DateTime? fromDate;
    [ObservableProperty] private DateTime? toDate;
    [ObservableProperty] private string footerText = string.Empty;
    [ObservableProperty] private bool isEmpty = true;
    [ObservableProperty] private bool isProviderUnavailable;
    /// <summary>
    /// Set only in the constructor from the session access level, it feeds the CanExecute of
    /// Compose and Retry, so read-only users get both commands disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ComposeCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    private bool canWrite;
    [ObservableProperty] private string? errorMessage;

    public SmsJournalViewModel(
        ISmsApiClient sms,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<SmsJournalViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _sms = sms;
        _localization = localization;
        _logger = logger;
        CanWrite = session.GetAccessLevel(SmsModule) == AccessLevel.ReadWrite;

        // Chips are built from localized defaults; the same rebuild runs on language change so
        // their labels follow the current language.
        var chips = new ObservableCollection<SmsStatusChip>();
        foreach (var chip in SmsStatusChip.CreateDefaults(localization))
        {
            chips.Add(chip);
        }
        StatusFilters = chips;

        // Static lambdas avoid capturing this; the messenger hands the recipient back as r.
        messenger.Register<SmsJournalViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        messenger.Register<SmsJournalViewModel, SmsStatusChanged>(this, static (r, m) => r.Receive(m));
        messenger.Register<SmsJournalViewModel, RealtimeReconnectedMessage>(this, static (r, m) => r.Receive(m));
    }

    public event EventHandler<int?>? ComposeRequested;
    public event EventHandler? TemplatesRequested;

    public bool HasSelection => SelectedRow is not null;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task SelectStatusAsync(SmsStatusChip? chip)
    {
        if (chip is null)
        {
            return Task.CompletedTask;
        }

        // Selection is exclusive and by reference, so only the clicked chip instance is marked
        // selected.
        _selectedStatus = chip.Status;
        foreach (var candidate in StatusFilters)
        {
            candidate.IsSelected = ReferenceEquals(candidate, chip);
        }
        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private void Compose() => ComposeRequested?.Invoke(this, null);

    [RelayCommand]
    private void OpenTemplates() => TemplatesRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private async Task RetryAsync()
    {
        // The row is captured before the await, so a selection change during the call cannot
        // change which message is retried.
        var target = SelectedRow;
        if (target is null)
        {
            return;
        }

        ErrorMessage = null;
        try
        {
            // The list reloads only after the server accepts the retry; an ApiException skips the
            // reload and shows the localized error instead.
            await _sms.RetryAsync(target.Id);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorMessage = SmsText.ResolveError(_localization, ex);
            LogRetryRefused(target.Id, ex.ErrorCode);
        }
    }

    private bool CanRetry() => CanWrite && SelectedRow is { CanRetry: true };

    /// <summary>Un rechargement n'est jamais deux a la fois (meme motif que Notification) :
    /// les changements de filtre rapides ne lancent pas deux requetes qui se coiffent.</summary>
    private async Task LoadAsync()
    {
        // Example: chip A starts a load, then chips B and C are clicked during it and both set the
        // flag. After A's pass the loop runs once more with the latest filter, so three clicks
        // cost two requests.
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
                // The flag is cleared before each pass so that calls arriving during this pass
                // cause exactly one more.
                _isLoadQueued = false;
                await LoadJournalAsync();
            }
            while (_isLoadQueued);
        }
        catch (ApiException ex)
        {
            // An error ends the loop and any queued pass is dropped; finally clears the guard so
            // the next call starts fresh.
            ErrorMessage = SmsText.ResolveError(_localization, ex);
            LogLoadFailed(ex.ErrorCode);
        }
        finally
        {
            _isLoadInFlight = false;
            IsBusy = false;
        }
    }

    private async Task LoadJournalAsync()
    {
        var journal = await _sms.GetJournalAsync(
            _selectedStatus,
            SearchText,
            FromDate is { } from ? DateOnly.FromDateTime(from) : null,
            ToDate is { } to ? DateOnly.FromDateTime(to) : null);

        // The selection is kept by Id because each reload builds new row objects; if the message
        // is absent from the result, the selection becomes null.
        var selectedId = SelectedRow?.Id;
        Rows = new ObservableCollection<SmsRow>(
            journal.Rows.Select(r => SmsRow.From(_localization, r)));
        SelectedRow = selectedId is { } id ? Rows.FirstOrDefault(r => r.Id == id) : null;
        IsEmpty = Rows.Count == 0;
        IsProviderUnavailable = !journal.IsProviderAvailable;
        FooterText = _localization.GetFormattedString(
            "Sms_Journal_Footer", Rows.Count.ToString(CultureInfo.InvariantCulture));

        foreach (var chip in StatusFilters)
        {
            // Each chip reads its own count from the same response.
            chip.UpdateCount(journal);
        }
    }

    public void Receive(LanguageChangedMessage message)
    {
        var chips = new ObservableCollection<SmsStatusChip>();
        foreach (var chip in SmsStatusChip.CreateDefaults(_localization))
        {
            chips.Add(chip);
        }
        StatusFilters = chips;
        // New chips replace the old ones while _selectedStatus keeps the server filter; the reload
        // is not awaited, and LoadAsync handles ApiException itself.
        _ = LoadAsync();
    }

    public void Receive(SmsStatusChanged message) => _ = LoadAsync();

    public void Receive(RealtimeReconnectedMessage message) => _ = LoadAsync();

    [LoggerMessage(EventId = 4300, Level = LogLevel.Warning,
        Message = "Journal SMS : chargement refuse ({ErrorCode})")]
    private partial void LogLoadFailed(string errorCode);

    [LoggerMessage(EventId = 4301, Level = LogLevel.Warning,
        Message = "Relance du SMS {MessageId} refusee ({ErrorCode})")]
    private partial void LogRetryRefused(int messageId, string errorCode);
}
