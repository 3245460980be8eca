/*
 * Keeps one hub connection in step with the session's token. StartAsync subscribes to session
 * changes and runs a first pass at once. Each pass that changes the token calls Restart, which
 * cancels the previous cycle and starts ConnectAsync in the background. ConnectAsync waits on
 * _gate, drops the old connection, then retries the start every five seconds until it succeeds or
 * is cancelled. Received events and reconnection notices reach the messenger through Publish, and
 * _missedEvents makes sure one reload message follows any gap.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.Domain.Events;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Realtime;

/// <summary>
/// Connexion temps réel au hub <c>/hubs/events</c> du serveur. Le hub n'admet qu'une
/// session ouverte : la connexion suit donc la session (ouverte à la connexion, refaite quand le
/// jeton change, fermée à la déconnexion) et se retente tant que le serveur ne répond pas.
/// Chaque événement reçu, nommé d'après son type, est publié sur le messager, sur le fil de l'UI ;
/// un retour après coupure publie <see cref="RealtimeReconnectedMessage"/> pour que les vues rechargent.
/// </summary>
public sealed partial class SignalRClientService : IHostedService, IAsyncDisposable
{
    private const string HubRoute = "/hubs/events";
    private const string DefaultServerAddress = "http://127.0.0.1:5199";
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Automatic reconnection tries at once, then after 2, 5, 10 and 30 seconds. After the fifth
    /// failure the connection closes, and the Closed handler starts a new cycle with the
    /// five-second retry loop.
    /// </summary>
    private static readonly TimeSpan[] ReconnectDelays =
        [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    private readonly Uri _hubAddress;
    private readonly ISessionService _session;
    private readonly IMessenger _messenger;
    private readonly ILogger<SignalRClientService> _logger;
    /// <summary>
    /// Single-slot gate, so only one ConnectAsync or StopAsync reads or replaces _connection at a
    /// time. Newer cycles queue behind it, and a cycle cancelled while waiting returns without
    /// touching anything.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Token source of the latest cycle. It is linked to _stopping, so stopping the service also
    /// cancels whichever attempt is running.
    /// </summary>
    private CancellationTokenSource? _cycle;
    private HubConnection? _connection;
    private string? _connectedToken;
    /// <summary>
    /// Set whenever events may have been lost: a failed start, a reconnecting connection or a
    /// closed one. It is cleared right after the RealtimeReconnectedMessage that makes the views
    /// reload.
    /// </summary>
    private bool _missedEvents;

    public SignalRClientService(
        IConfiguration configuration,
        ISessionService session,
        IMessenger messenger,
        ILogger<SignalRClientService> logger)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _hubAddress = new Uri(new Uri(configuration["Server:BaseUrl"] ?? DefaultServerAddress), HubRoute);
        _session = session;
        _messenger = messenger;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _session.StateChanged += OnSessionStateChanged;
        // If a session is already open when the host starts, this connects immediately. Otherwise
        // the token is null and the cycle only drops a connection that does not exist.
        OnSessionStateChanged(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _session.StateChanged -= OnSessionStateChanged;
        // Cancelling first does two things. It cancels the linked cycle in flight, so that cycle
        // leaves or releases the gate. It also makes Restart refuse new cycles, including those
        // the Closed handler would start.
        await _stopping.CancelAsync().ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DropConnectionAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await DropConnectionAsync().ConfigureAwait(false);
        _cycle?.Dispose();
        _stopping.Dispose();
        _gate.Dispose();
    }

    private void OnSessionStateChanged(object? sender, EventArgs e)
    {
        var token = _session.IsAuthenticated ? _session.Token : null;
        // Nothing to do when a live connection already uses this exact token. With no connection,
        // a restart still runs, even when the token is null.
        if (_connection is not null && string.Equals(token, _connectedToken, StringComparison.Ordinal))
        {
            return;
        }

        Restart(token);
    }

    // Annule la tentative en cours et repart avec le jeton donne (aucun jeton : deconnexion).
    private void Restart(string? token)
    {
        if (_stopping.IsCancellationRequested)
        {
            return;
        }

        var cycle = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        // The atomic swap makes each Restart cancel exactly the cycle it replaces, even when two
        // calls race.
        Interlocked.Exchange(ref _cycle, cycle)?.Cancel();
        // Not awaited: ConnectAsync handles its own cancellation and always releases the gate.
        _ = ConnectAsync(token, cycle.Token);
    }

    private async Task ConnectAsync(string? token, CancellationToken cancellationToken)
    {
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        HubConnection? connection = null;
        try
        {
            // The old connection is dropped before the token is checked, so a sign-out, which
            // passes a null token, simply closes it.
            await DropConnectionAsync().ConfigureAwait(false);
            if (token is null)
            {
                return;
            }

            connection = Build(token);
            while (true)
            {
                try
                {
                    await connection.StartAsync(cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Serveur injoignable ou session refusee : nouvel essai, les evenements d'ici la sont perdus.
                    _missedEvents = true;
                    LogConnectFailed(ex, _hubAddress);
                    // The wait is cancellable, so a session change or a stop cuts it short. The
                    // OperationCanceledException then lands in the outer catch.
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
                }
            }

            _connection = connection;
            _connectedToken = token;
            // Clearing the local hands ownership to _connection, so the finally block does not
            // dispose it. If the start was cancelled, the half-built connection is still held
            // locally and is disposed there.
            connection = null;
            LogConnected(_hubAddress);
            if (_missedEvents)
            {
                _missedEvents = false;
                Publish(new RealtimeReconnectedMessage());
            }
        }
        catch (OperationCanceledException)
        {
            // Session changee ou arret : la tentative suivante, s'il y en a une, prend la main.
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
            _gate.Release();
        }
    }

    private HubConnection Build(string token)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(_hubAddress, options => options.AccessTokenProvider = () => Task.FromResult<string?>(token))
            .WithAutomaticReconnect(ReconnectDelays)
            .Build();

        Subscribe<AppointmentChanged>(connection);
        Subscribe<BackupCompleted>(connection);
        Subscribe<CashClosureCompleted>(connection);
        Subscribe<LabWorkOverdue>(connection);
        Subscribe<PatientCall>(connection);
        Subscribe<PatientFileOpened>(connection);
        Subscribe<PaymentRecorded>(connection);
        Subscribe<ReminderDue>(connection);
        Subscribe<SmsStatusChanged>(connection);
        Subscribe<StockChanged>(connection);
        Subscribe<StockLow>(connection);
        Subscribe<WaitingQueueChanged>(connection);
        Subscribe<WorkOrderChanged>(connection);

        connection.Reconnecting += error =>
        {
            _missedEvents = true;
            LogReconnecting(error);
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            _missedEvents = false;
            LogConnected(_hubAddress);
            Publish(new RealtimeReconnectedMessage());
            return Task.CompletedTask;
        };
        connection.Closed += error =>
        {
            // Reconnexion automatique epuisee : on repart de zero tant que la session tient.
            if (ReferenceEquals(connection, _connection) && !_stopping.IsCancellationRequested)
            {
                _missedEvents = true;
                LogClosed(error);
                Restart(_session.IsAuthenticated ? _session.Token : null);
            }
            return Task.CompletedTask;
        };
        return connection;
    }

    // Le serveur nomme chaque evenement d'apres son type CLR.
    private void Subscribe<TEvent>(HubConnection connection)
        where TEvent : EventEnvelope
        => connection.On<TEvent>(typeof(TEvent).Name, Publish);

    private void Publish<TMessage>(TMessage message)
        where TMessage : class
    {
        // Without an Application object the message is sent on the calling thread. Otherwise it is
        // queued on the UI thread without waiting, so the hub callback returns at once.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            _messenger.Send(message);
            return;
        }

        dispatcher.InvokeAsync(() => _messenger.Send(message));
    }

    private async Task DropConnectionAsync()
    {
        // The fields are cleared before disposing, so any Closed raised during DisposeAsync fails
        // the ReferenceEquals test and does not restart.
        var connection = _connection;
        _connection = null;
        _connectedToken = null;
        if (connection is not null)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Temps reel connecte a {HubAddress}")]
    private partial void LogConnected(Uri hubAddress);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Temps reel : connexion a {HubAddress} impossible, nouvel essai")]
    private partial void LogConnectFailed(Exception exception, Uri hubAddress);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Temps reel : connexion perdue, reconnexion en cours")]
    private partial void LogReconnecting(Exception? exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Temps reel : connexion fermee, reprise")]
    private partial void LogClosed(Exception? exception);
}
