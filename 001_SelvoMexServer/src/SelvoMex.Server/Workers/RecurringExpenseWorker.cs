using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Expenses;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Passage quotidien des charges recurrentes (ADR-076 §11e-6) : a l'heure locale planifiee (00:15),
/// <see cref="IExpenseService.GenerateRecurrenceRemindersAsync"/> emet le rappel du mois de chaque
/// modele actif ; la depense elle-meme est saisie a la confirmation du rappel (RG-M08-011). Meme
/// patron que <see cref="NoShowWorker"/> : rattrapage 45 s apres le demarrage, garde post-execution,
/// prochain creneau calcule depuis l'heure reelle (RG-SYS05).
/// </summary>
public sealed partial class RecurringExpenseWorker : BackgroundService
{
    /// <summary>Heure locale du passage quotidien.</summary>
    public static readonly TimeOnly ScheduledTime = new(0, 15);

    /// <summary>Marge post-execution : pas de second passage rapide.</summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>Rattrapage au demarrage : un poste eteint a 00:15 rattrape au redemarrage.</summary>
    private static readonly TimeSpan StartupCatchUpDelay = TimeSpan.FromSeconds(45);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClock _clock;
    private readonly ILogger<RecurringExpenseWorker> _logger;

    public RecurringExpenseWorker(
        IServiceScopeFactory scopeFactory,
        IClock clock,
        ILogger<RecurringExpenseWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var initialDelay = StartupCatchUpDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(initialDelay, stoppingToken);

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

            initialDelay = NoShowWorker.GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime);
            LogNextRunScheduled((int)initialDelay.TotalMinutes);
        }
    }

    private async Task RunSweepAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var expenses = scope.ServiceProvider.GetRequiredService<IExpenseService>();

        await expenses.GenerateRecurrenceRemindersAsync(cancellationToken);
    }

    [LoggerMessage(Message = "Prochain passage des charges recurrentes dans {DelayMinutes} minute(s)",
        Level = LogLevel.Information)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "Echec du passage des charges recurrentes — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogSweepFailed(Exception exception);
}
