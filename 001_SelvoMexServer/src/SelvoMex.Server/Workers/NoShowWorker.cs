using System.Diagnostics.CodeAnalysis;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Appointments;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Basculement automatique des rendez-vous depasses en <i>NoShow</i> (RG-M02-010), delegue a
/// <see cref="IAppointmentService.ApplyNoShowSweepAsync"/>.
///
/// Execution quotidienne a l'heure de Paris reelle (<see cref="ScheduledTime"/>), calee sur
/// l'horloge locale du poste serveur via <see cref="SelvoMex.Domain.Abstractions.IClock.LocalNow"/>.
/// Un premier balayage differe de quelques secondes apres demarrage assure un rattrapage des
/// retards accumules pendant l'arret.
///
/// RG-SYS05 : jamais de <c>Task.Delay(TimeSpan.FromHours(24))</c> (cycle derive de l'heure de demarrage) ;
/// toute execution quotidienne est replanifiee depuis l'heure de Paris reelle.
/// </summary>
public sealed partial class NoShowWorker : BackgroundService
{
    /// <summary>
    /// Heure locale de balayage quotidien ; le worker replanifie depuis l'heure reelle (RG-SYS05).
    /// </summary>
    public static readonly TimeOnly ScheduledTime = new(0, 5);

    /// <summary>
    /// Garde post-execution : protege contre une seconde execution rapide apres un passage.
    /// </summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>Premier balayage differe au demarrage (rattrapage des retards accumules pendant l'arret).</summary>
    private static readonly TimeSpan StartupCatchUpDelay = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClock _clock;
    private readonly ILogger<NoShowWorker> _logger;

    public NoShowWorker(
        IServiceScopeFactory scopeFactory,
        IClock clock,
        ILogger<NoShowWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage quotidien a <paramref name="scheduledTime"/> dans
    /// le fuseau du poste serveur (RG-SYS05). Retourne un <see cref="TimeSpan"/> strictement
    /// positif, calcule depuis l'<b>heure cabinet</b> (<see cref="IClock.LocalNow"/>) — jamais
    /// <c>FromHours(24)</c>. Si l'heure du jour est deja passee (ou egale), c'est celle du
    /// lendemain qui est retenue.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime)
    {
        // Date keeps the clock's day, and adding the TimeOnly gives today's slot. Example:
        // localNow 23:00 gives tomorrow 00:05, 1 h 05. localNow 00:04 gives 1 min. localNow
        // exactly 00:05 gives 24 h, never zero.
        var today = localNow.Date.Add(scheduledTime.ToTimeSpan());
        var next = today > localNow ? today : today.AddDays(1);
        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Planification quotidienne depuis l'heure de Paris reelle (RG-SYS05), jamais FromHours(24).
        // Premiere attente : StartupCatchUpDelay (rattrapage) ; ensuite le prochain creneau est
        // calcule depuis l'heure reelle — apres un balayage, le prochain est forcement le lendemain.
        var initialDelay = StartupCatchUpDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // On the first pass this wait is only 30 s, so every start sweeps once whatever
                // the hour, catching up appointments that lapsed while the server was stopped.
                await Task.Delay(initialDelay, stoppingToken);

                await RunSweepAsync(stoppingToken);
                // Example: a sweep at 00:05:00 ends at 00:05:02, the pause runs to 00:06:02, and
                // the next delay is 23 h 58 min 58 s. Without the pause, a timer firing a moment
                // before _clock reaches 00:05 would yield a near-zero delay and a second sweep.
                await Task.Delay(PostRunGuardDelay, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // arret propre du service
            }
            catch (Exception exception)
            {
                // Ce catch couvre l'imprevu pour ne pas tuer le worker — nouvel essai
                // au prochain creneau.
                LogSweepFailed(exception);
            }

            // This line is also reached after a failure, so a failed sweep waits for the next
            // 00:05. A stop request skips it through break.
            initialDelay = GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime);
            // TotalMinutes is truncated, so a delay of 23 h 58 min 58 s logs as 1438.
            LogNextRunScheduled((int)initialDelay.TotalMinutes);
        }
    }

    private async Task RunSweepAsync(CancellationToken cancellationToken)
    {
        // Each sweep gets a fresh scope, so the resolved service instances do not outlive a single
        // pass.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var appointments = scope.ServiceProvider.GetRequiredService<IAppointmentService>();

        await appointments.ApplyNoShowSweepAsync(cancellationToken);
    }

    [LoggerMessage(Message = "Prochaine bascule NoShow dans {DelayMinutes} minute(s) (RG-M02-010)",
        Level = LogLevel.Information)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "Echec de la bascule automatique NoShow — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogSweepFailed(Exception exception);
}
