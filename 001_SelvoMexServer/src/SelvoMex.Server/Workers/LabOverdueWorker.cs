using System.Diagnostics.CodeAnalysis;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Events;
using SelvoMex.Services.WorkOrders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Balayage quotidien des bons de laboratoire en retard (RG-M09-014) : a l'heure locale planifiee
/// (00:25), les bons en retard sont marques via
/// <see cref="IWorkOrderService.FlagOverdueAsync"/> et un <see cref="LabWorkOverdue"/> est publie
/// pour chacun. Meme patron que <see cref="NoShowWorker"/> : rattrapage 60 s apres le demarrage,
/// garde post-execution, calcul du prochain creneau depuis l'heure de Paris reelle (RG-SYS05).
/// </summary>
public sealed partial class LabOverdueWorker : BackgroundService
{
    /// <summary>Heure locale de balayage quotidien.</summary>
    public static readonly TimeOnly ScheduledTime = new(0, 25);

    /// <summary>Marge post-execution : pas de second passage rapide.</summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Rattrapage au demarrage : un poste eteint a 00:25 rattrape au redemarrage.
    /// </summary>
    private static readonly TimeSpan StartupCatchUpDelay = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBroadcaster _events;
    private readonly IClock _clock;
    private readonly ILogger<LabOverdueWorker> _logger;

    public LabOverdueWorker(
        IServiceScopeFactory scopeFactory,
        IEventBroadcaster events,
        IClock clock,
        ILogger<LabOverdueWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _events = events;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage quotidien a <paramref name="scheduledTime"/>
    /// dans le fuseau du poste (RG-SYS05). Strictement positif : si l'heure du jour est deja
    /// passee (ou egale), c'est celle du lendemain qui est retenue.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime)
    {
        // Example: localNow 00:10 gives 15 min to 00:25. localNow exactly 00:25 gives 24 h.
        // localNow 23:00 gives 1 h 25.
        var today = localNow.Date.Add(scheduledTime.ToTimeSpan());
        var next = today > localNow ? today : today.AddDays(1);
        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Premiere attente : StartupCatchUpDelay (rattrapage) ; ensuite le prochain creneau
        // est calcule depuis l'heure reelle — apres un balayage, le prochain est forcement demain.
        var initialDelay = StartupCatchUpDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The first pass sweeps 60 s after every start, whatever the hour, so a day with a
                // restart gets more than one sweep.
                await Task.Delay(initialDelay, stoppingToken);

                await RunSweepAsync(stoppingToken);
                // After a sweep at 00:25, the clock is past the slot when the next delay is
                // computed. The result is tomorrow's 00:25 (about 23 h 58 min), not a few seconds.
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

            // This line is also reached after a failure, so a failed sweep, including the startup
            // one, is retried at the next 00:25, not sooner. A stop request skips it through
            // break.
            initialDelay = GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime);
            LogNextRunScheduled((int)initialDelay.TotalMinutes);
        }
    }

    private async Task RunSweepAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<OverdueWorkOrder> overdue;
        // The scope is disposed before any event is sent. The list returned by FlagOverdueAsync is
        // read after that disposal.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var workOrders = scope.ServiceProvider.GetRequiredService<IWorkOrderService>();

            overdue = await workOrders.FlagOverdueAsync(cancellationToken);
        }

        foreach (var order in overdue)
        {
            // Each event gets its own id and the UtcNow of its own broadcast. A broadcast that
            // throws ends the loop: the remaining orders get no event on this pass, and the
            // exception reaches ExecuteAsync's catch.
            await _events.BroadcastAsync(new LabWorkOverdue(
                Guid.NewGuid(),
                _clock.UtcNow,
                Guid.Empty, // balayage systeme : pas d'acteur
                order.WorkOrderId,
                order.PatientId,
                order.LaboratoryId,
                order.PromisedDate,
                order.DaysOverdue), cancellationToken);
        }

        // Empty sweeps write no log entry.
        if (overdue.Count > 0)
        {
            LogOverdueFound(overdue.Count);
        }
    }

    [LoggerMessage(Message = "Prochain balayage des retards labo dans {DelayMinutes} minute(s) (RG-M09-014)",
        Level = LogLevel.Information)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "{Count} bon(s) de laboratoire en retard signale(s)",
        Level = LogLevel.Information)]
    private partial void LogOverdueFound(int count);

    [LoggerMessage(Message = "Echec du balayage des retards labo — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogSweepFailed(Exception exception);
}
