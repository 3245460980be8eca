using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace SelvoMex.App.ViewModels.Display;

/// <summary>
/// Ecran de salle d'attente autonome : le ticket appele et les suivants sur un
/// second PC. Alimente par le live serveur — snapshot complet a chaque changement
/// (<see cref="WaitingQueueChanged"/>) et l'appel direct (<see cref="PatientCall"/>).
/// Aucun son local : le poste est muet, seul le visuel sert (contexte
/// clinique/bruit).
/// </summary>
public sealed partial class TicketDisplayViewModel : ViewModelBase,
    IRecipient<WaitingQueueChanged>,
    IRecipient<PatientCall>,
    IRecipient<RealtimeReconnectedMessage>,
    IRecipient<LanguageChangedMessage>
{
    // Nombre de tickets suivants affiches (suffisant pour une salle d'attente).
    internal const int UpcomingCount = 3;

    private readonly IWaitingQueueApiClient _queue;
    private readonly LocalizationService _localization;
    private readonly ILogger<TicketDisplayViewModel> _logger;

    [ObservableProperty]
    private string calledTicket = string.Empty;

    [ObservableProperty]
    private bool hasCalledTicket;

    [ObservableProperty]
    private int remainingCount;

    [ObservableProperty]
    private string remainingText = string.Empty;

    public ObservableCollection<string> UpcomingTickets { get; } = new();

    public TicketDisplayViewModel(
        IWaitingQueueApiClient queue,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<TicketDisplayViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _queue = queue;
        _localization = localization;
        _logger = logger;
        messenger.Register<WaitingQueueChanged>(this);
        messenger.Register<PatientCall>(this);
        messenger.Register<RealtimeReconnectedMessage>(this);
        messenger.Register<LanguageChangedMessage>(this);
        // Gives the label a value at startup, which is the zero-count text until the first
        // snapshot arrives.
        ApplyRemainingText();
    }

    /// <summary>
    /// Service actif a l'ecran : on recoit un snapshot complet de la file du jour,
    /// sans attendre le prochain appel ni changement.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        try
        {
            var queueDay = await _queue.GetDayAsync();
            ApplyQueue(queueDay.Entries.Select(static e =>
                (e.TicketNumber, e.Status, e.Rank)));

            // If several tickets are Called, the one with the latest CalledAt is shown.
            var called = queueDay.Entries
                .Where(static e => e.Status == WaitingStatus.Called)
                .OrderByDescending(static e => e.CalledAt)
                .FirstOrDefault();
            // With no Called entry, the ticket already shown stays on screen and HasCalledTicket
            // is not reset.
            if (called is not null)
                ShowCalled(called.TicketNumber);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. The screen then keeps its previous state.
            LogQueueUnavailable(ex.StatusCode);
        }
    }

    /// <summary>Snapshot complet de la file : recalcule les tickets en attente.</summary>
    public void Receive(WaitingQueueChanged message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // WaitingStatus is mapped to Status so live snapshots and the initial load share
        // ApplyQueue.
        ApplyQueue(message.Entries.Select(static e =>
            (e.TicketNumber, e.WaitingStatus, e.Rank)));
    }

    /// <summary>Patient appele en cabinet.</summary>
    public void Receive(PatientCall message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Non-positive ticket numbers are ignored and leave the current display unchanged.
        if (message.TicketNumber <= 0)
            return;
        ShowCalled(message.TicketNumber);
    }

    /// <summary>Hub moniteur de files rebranche : on resynchronise la file du jour.</summary>
    public void Receive(RealtimeReconnectedMessage message) => OnNavigatedToAsync();

    /// <summary>Langue de l'application changee : le libelle du compteur suit.</summary>
    public void Receive(LanguageChangedMessage message) => ApplyRemainingText();

    private void ApplyQueue(
        IEnumerable<(int TicketNumber, WaitingStatus Status, int Rank)> entries)
    {
        // Only Waiting entries with a positive ticket number count, ordered by Rank. For example,
        // five such entries give RemainingCount 5, and the three lowest ranks are listed.
        var waiting = entries
            .Where(static e => e.Status == WaitingStatus.Waiting && e.TicketNumber > 0)
            .OrderBy(static e => e.Rank)
            .ToList();

        // Set before ApplyRemainingText, which reads RemainingCount to choose its label.
        RemainingCount = waiting.Count;
        ApplyRemainingText();

        // Each snapshot replaces the whole list, so tickets that were called or removed disappear.
        UpcomingTickets.Clear();
        foreach (var entry in waiting.Take(UpcomingCount))
            UpcomingTickets.Add(entry.TicketNumber.ToString(CultureInfo.CurrentCulture));
    }

    private void ApplyRemainingText()
    {
        // The wording depends on the count: 0 and 1 have their own labels, and from 2 up the
        // number is inserted.
        RemainingText = RemainingCount switch
        {
            0 => _localization.GetString("TicketDisplay_RemainingNone"),
            1 => _localization.GetString("TicketDisplay_RemainingOne"),
            _ => _localization.GetFormattedString("TicketDisplay_RemainingMany", RemainingCount)
        };
    }

    private void ShowCalled(int ticketNumber)
    {
        CalledTicket = ticketNumber.ToString(CultureInfo.CurrentCulture);
        HasCalledTicket = true;
        LogTicketDisplayed(ticketNumber);
    }

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Ecran de salle d'attente : ticket {TicketNumber} affiche")]
    private partial void LogTicketDisplayed(int ticketNumber);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "File du jour illisible pour l'ecran de salle d'attente ({StatusCode})")]
    private partial void LogQueueUnavailable(int statusCode);
}
