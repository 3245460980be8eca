using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Reminders;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Balayage des rappels de suivi (§6.6), delegue a <see cref="ReminderSweepService.SweepAsync"/> :
/// un passage peu apres le demarrage (ouverture de l'application), le sweep de l'aube a
/// <see cref="ScheduledTime"/>, et un fil plancher qui ne laisse jamais plus de
/// <see cref="FloorInterval"/> entre deux passages (reveil des notifications differees).
/// Le balayage est idempotent : un passage de trop ne cree rien.
///
/// Meme patron que <see cref="NoShowWorker"/> : prochain creneau calcule depuis l'heure reelle
/// du poste serveur (RG-SYS05), jamais <c>Task.Delay(TimeSpan.FromHours(24))</c>.
/// </summary>
public sealed partial class ReminderSweepWorker : BackgroundService
{
    /// <summary>Heure locale du sweep de l'aube.</summary>
    public static readonly TimeOnly ScheduledTime = new(5, 0);

    /// <summary>Fil plancher : ecart maximal entre deux balayages.</summary>
    public static readonly TimeSpan FloorInterval = TimeSpan.FromMinutes(15);

    /// <summary>Garde post-execution : pas de second passage rapide.</summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>Premier balayage differe au demarrage (rattrapage des echeances arrivees pendant l'arret).</summary>
    private static readonly TimeSpan StartupCatchUpDelay = TimeSpan.FromSeconds(45);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClock _clock;
    private readonly ILogger<ReminderSweepWorker> _logger;

    public ReminderSweepWorker(
        IServiceScopeFactory scopeFactory,
        IClock clock,
        ILogger<ReminderSweepWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage : le sweep de l'aube a
    /// <paramref name="scheduledTime"/> (celui du lendemain si l'heure est deja passee), borne par
    /// <paramref name="floorInterval"/>. Strictement positif.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime, TimeSpan floorInterval)
    {
        var untilDawn = NoShowWorker.GetDelayUntilNextRun(localNow, scheduledTime);
        return untilDawn < floorInterval ? untilDawn : floorInterval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = StartupCatchUpDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(delay, stoppingToken);

                await RunSweepAsync(stoppingToken);
                await Task.Delay(PostRunGuardDelay, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // arret propre du service
            }
            catch (Exception exception)
            {
                // Le balayage ne tue pas le worker : nouvel essai au prochain creneau.
                LogSweepFailed(exception);
            }

            delay = GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime, FloorInterval);
            LogNextRunScheduled((int)delay.TotalMinutes);
        }
    }

    private async Task RunSweepAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var sweep = scope.ServiceProvider.GetRequiredService<ReminderSweepService>();

        await sweep.SweepAsync(cancellationToken);
    }

    [LoggerMessage(Message = "Prochain balayage des rappels dans {DelayMinutes} minute(s)",
        Level = LogLevel.Debug)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "Echec du balayage des rappels — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogSweepFailed(Exception exception);
}
