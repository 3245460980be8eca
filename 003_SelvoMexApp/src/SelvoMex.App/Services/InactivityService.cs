/*
 * Locks the user session once no user input has been seen for a configured delay. StartAsync
 * records the current time and hooks the UI thread's pre-process input event so that every input
 * refreshes that timestamp. It also starts a 15-second background timer on the dispatcher, and
 * each tick compares the elapsed time with the delay and calls Lock. StopAsync detaches the
 * handler and the timer on the dispatcher.
 */
using SelvoMex.Domain.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services;

/// <summary>
/// Surveille l'activite utilisateur (clavier, souris) et verrouille la session apres le delai
/// configure (RG-M16-017).
/// </summary>
public sealed partial class InactivityService : IHostedService
{
    private const int DefaultLockMinutes = 10;
    private const int MinLockMinutes = 1;
    private const int MaxLockMinutes = 60;

    private readonly IClock _clock;
    private readonly ISessionService _session;
    private readonly TimeSpan _lockDelay;
    private readonly ILogger<InactivityService> _logger;

    private System.Windows.Threading.DispatcherTimer? _timer;
    private DateTime _lastInputUtc;

    public InactivityService(IClock clock, ISessionService session, IConfiguration configuration, ILogger<InactivityService> logger)
    {
        _clock = clock;
        _session = session;
        _logger = logger;

        // A missing setting gives 10 minutes. Values are clamped to 1–60, so 0 becomes 1 and 90
        // becomes 60.
        var minutes = configuration.GetValue("Security:SessionLockMinutes", DefaultLockMinutes);
        _lockDelay = TimeSpan.FromMinutes(Math.Clamp(minutes, MinLockMinutes, MaxLockMinutes));
    }

    /// <summary>
    /// Demarre la surveillance : branche l'observateur d'entree global et la minuterie de controle.
    /// Les deux sont rattaches au <see cref="System.Windows.Threading.Dispatcher"/> de l'application.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _lastInputUtc = _clock.UtcNow;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // The input manager is per thread and the timer belongs to the dispatcher, so both are set
        // up inside Invoke on the UI thread whatever thread calls StartAsync.
        dispatcher.Invoke(() =>
        {
            System.Windows.Input.InputManager.Current.PreProcessInput += OnPreProcessInput;
            _timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(15),
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        });
        LogStarted((int)_lockDelay.TotalMinutes);
        return Task.CompletedTask;
    }

    /// <summary>Arrete la surveillance : detache la minuterie et l'observateur d'entree.</summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The null-conditional skips detaching when no application object exists.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            System.Windows.Input.InputManager.Current.PreProcessInput -= OnPreProcessInput;
            if (_timer is not null)
            {
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _timer = null;
            }
        });
        return Task.CompletedTask;
    }

    private void OnPreProcessInput(object? sender, System.Windows.Input.PreProcessInputEventArgs e)
    {
        _lastInputUtc = _clock.UtcNow;
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // No lock is attempted while nobody is signed in or the session is already locked, so a
        // locked session is not locked again on every tick.
        if (!_session.IsAuthenticated || _session.IsLocked)
        {
            return;
        }
        // Because the check runs every 15 seconds, locking can come up to that much after the
        // delay. With a 10-minute delay and last input at 09:00:00, a tick at 09:10:05 locks.
        if (_clock.UtcNow - _lastInputUtc >= _lockDelay)
        {
            LogLockingForInactivity();
            _session.Lock();
        }
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Surveillance d'inactivite demarree (verrouillage a {LockMinutes} min)")]
    private partial void LogStarted(int lockMinutes);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Inactivite atteinte : verrouillage de la session (RG-M16-017)")]
    private partial void LogLockingForInactivity();
}
