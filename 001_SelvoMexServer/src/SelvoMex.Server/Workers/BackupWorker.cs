using System.Diagnostics.CodeAnalysis;

using SelvoMex.Domain.Enums;
using SelvoMex.Server.Backups;
using SelvoMex.Services.Backup;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Sauvegarde automatique quotidienne (RG-M17-005) : chaque jour a l'heure
/// configuree (<c>backup.scheduled_time</c>, <see cref="BackupOptions"/>) —
/// <i>heure affichee en Paris</i>, RG-SYS05.
/// </summary>
public sealed partial class BackupWorker : BackgroundService
{
    /// <remarks>
    /// Garde post-execution : protege contre une seconde execution rapide apres un passage.
    /// </remarks>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    private readonly BackupRunner _backupRunner;
    private readonly BackupOptions _options;
    private readonly SelvoMex.Domain.Abstractions.IClock _clock;
    private readonly ILogger<BackupWorker> _logger;

    public BackupWorker(
        BackupRunner backupRunner,
        BackupOptions options,
        SelvoMex.Domain.Abstractions.IClock clock,
        ILogger<BackupWorker> logger)
    {
        _backupRunner = backupRunner;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage quotidien a <paramref name="scheduledTime"/>
    /// dans le fuseau cabinet. Retourne un <see cref="TimeSpan"/> strictement positif : si l'heure
    /// du jour est deja passee (ou egale), c'est celle du lendemain qui est retenue.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime)
    {
        // Example with 02:00: localNow 01:30 gives 30 min. localNow exactly 02:00 gives tomorrow
        // 02:00, i.e. 24 h, never zero.
        var today = localNow.Date.Add(scheduledTime.ToTimeSpan());
        var next = today > localNow ? today : today.AddDays(1);
        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // There is no startup catch-up, so a server that is off at the scheduled time skips that
        // day's backup. Each pass waits for the next slot computed from the real clock.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Prochain creneau calcule depuis l'heure reelle : aujourd'hui ou demain
            // a la minute exacte (RG-SYS05).
            var initialDelay = GetDelayUntilNextRun(_clock.LocalNow, _options.ScheduledTime);
            // TotalMinutes is truncated, so a delay of 59 s logs as 0 minute(s).
            LogNextRunScheduled((int)initialDelay.TotalMinutes);

            try
            {
                await Task.Delay(initialDelay, stoppingToken);

                await _backupRunner.RunAsync(BackupTrigger.Scheduled, stoppingToken);
                // Recomputing immediately after a fast run could return a near-zero delay if the
                // timer fired a moment before _clock reached the slot. One minute later the slot
                // is past and the next wait targets tomorrow.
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
                LogScheduledRunFailed(exception);
            }
        }
    }

    [LoggerMessage(Message = "Prochaine sauvegarde planifiee dans {DelayMinutes} minute(s) (RG-M17-005)",
        Level = LogLevel.Information)]
    private partial void LogNextRunScheduled(int delayMinutes);

    [LoggerMessage(Message = "Echec de la sauvegarde planifiee — nouvel essai au prochain creneau",
        Level = LogLevel.Error)]
    private partial void LogScheduledRunFailed(Exception exception);
}
