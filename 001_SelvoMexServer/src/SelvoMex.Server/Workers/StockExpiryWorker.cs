using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Stock;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Surveillance quotidienne des peremptions de stock (RG-M10-009) : a l'heure locale planifiee
/// (00:35), les rappels de peremption des articles sont recalcules
/// (<see cref="IStockService.ReconcileExpiryRemindersAsync"/>, notifies ensuite par le balayage des
/// rappels) puis les lots perimes ou proches de l'etre sont releves
/// (<see cref="IStockService.FlagExpiringAsync"/>) et signales au journal. Meme patron que
/// <see cref="NoShowWorker"/> : rattrapage 75 s apres le demarrage, garde post-execution, prochain
/// creneau calcule depuis l'heure reelle (RG-SYS05).
/// </summary>
public sealed partial class StockExpiryWorker : BackgroundService
{
    /// <summary>Heure locale du passage quotidien.</summary>
    public static readonly TimeOnly ScheduledTime = new(0, 35);

    /// <summary>Marge post-execution : pas de second passage rapide.</summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>Rattrapage au demarrage : un poste eteint a l'heure planifiee rattrape au redemarrage.</summary>
    private static readonly TimeSpan StartupCatchUpDelay = TimeSpan.FromSeconds(75);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClock _clock;
    private readonly ILogger<StockExpiryWorker> _logger;

    public StockExpiryWorker(
        IServiceScopeFactory scopeFactory,
        IClock clock,
        ILogger<StockExpiryWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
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
                // Le passage ne tue pas le worker : nouvel essai au prochain creneau.
                LogSweepFailed(exception);
            }

            delay = NoShowWorker.GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime);
            LogNextRunScheduled((int)delay.TotalMinutes);
        }
    }

    private async Task RunSweepAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var stock = scope.ServiceProvider.GetRequiredService<IStockService>();

        await stock.ReconcileExpiryRemindersAsync(cancellationToken);
        var expiring = await stock.FlagExpiringAsync(cancellationToken);
        if (expiring > 0)
        {
            LogExpiringFound(expiring);
        }
    }

    [LoggerMessage(Message = "Prochaine surveillance des peremptions dans {DelayMinutes} minute(s)",
        Level = LogLevel.Debug)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "{Count} article(s) de stock perime(s) ou proche(s) de la peremption (RG-M10-009)",
        Level = LogLevel.Warning)]
    private partial void LogExpiringFound(int count);

    [LoggerMessage(Message = "Echec de la surveillance des peremptions — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogSweepFailed(Exception exception);
}
