using System.Diagnostics.CodeAnalysis;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Sms;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Rappel automatique des rendez-vous du lendemain (RG-M08-013) : balaie chaque
/// jour a l'heure de rappel parametree (<c>M08.reminder_hour</c>) les rendez-vous programmes pour
/// le jour suivant (<see cref="SmsScheduleService.QueueAppointmentRemindersAsync"/>). Apres un court
/// delai au demarrage, l'heure de rappel est relue et le prochain creneau est calcule
/// <i>depuis l'heure de Paris reelle</i> (RG-SYS05) — pas de cycle de 24 h derive.
/// </summary>
public sealed partial class ApptReminderWorker : BackgroundService
{
    /// <summary>
    /// Delai apres demarrage avant la premiere lecture de l'heure de rappel.
    /// </summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(90);

    /// <summary>
    /// One minute serves two purposes. It is the width of the window after the reminder hour in
    /// which a sweep is allowed. It is also the pause after a sweep or a failure.
    /// </summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IClock _clock;
    private readonly ILogger<ApptReminderWorker> _logger;

    public ApptReminderWorker(
        IServiceScopeFactory scopeFactory,
        IClock clock,
        ILogger<ApptReminderWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage quotidien a <paramref name="scheduledTime"/> dans
    /// le fuseau du <paramref name="localNow"/> fourni (RG-SYS05). Retourne un
    /// <see cref="TimeSpan"/> strictement positif : si l'heure du jour est deja passee (ou egale),
    /// c'est celle du lendemain qui est retenue.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime)
    {
        // Example with 18:00: localNow 17:30 gives 30 min. localNow exactly 18:00 gives tomorrow
        // 18:00, i.e. 24 h, never zero. localNow 18:10 gives 23 h 50.
        var today = localNow.Date.Add(scheduledTime.ToTimeSpan());
        var next = today > localNow ? today : today.AddDays(1);
        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Planification quotidienne depuis l'heure de Paris reelle (RG-SYS05), jamais FromHours(24).
        // Premiere attente : StartupDelay ; ensuite le prochain creneau est calcule
        // depuis l'heure reelle.
        var initialDelay = StartupDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(initialDelay, stoppingToken);

                // L'heure est relue a chaque passe : un changement d'heure dans les parametres
                // (onglet SMS) prend effet au prochain balayage, sans redemarrage.
                var defaultHour = await ReadScheduledTimeAsync(stoppingToken);

                // Balayage seulement dans la minute qui suit l'heure de rappel ; sinon attente
                // jusqu'au prochain creneau.
                var delay = GetDelayUntilNextRun(_clock.LocalNow, defaultHour);
                // A delay of at least 23 h 59 only occurs when now lies within [hour, hour + 1
                // min]. Example with 18:00: at 17:59 the delay is 1 min, so the worker waits and
                // re-checks. At 18:00:30 the delay is 23 h 59 min 30 s, so it sweeps. If started
                // after the window, the worker does not sweep until the next day.
                if (delay < TimeSpan.FromDays(1) - PostRunGuardDelay)
                {
                    initialDelay = delay;
                    continue;
                }

                await SweepAsync(stoppingToken);
                // After the one-minute pause the clock is outside the window, so the next pass
                // waits for tomorrow instead of sweeping twice.
                initialDelay = PostRunGuardDelay;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break; // arret propre du service
            }
            catch (Exception exception)
            {
                LogSweepFailed(exception);
                // The worker retries after one minute, but sweeps only if the clock is still
                // inside the window; otherwise the next attempt is tomorrow's.
                initialDelay = PostRunGuardDelay;
            }
        }
    }

    private async Task<TimeOnly> ReadScheduledTimeAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var schedule = scope.ServiceProvider.GetRequiredService<SmsScheduleService>();
        return await schedule.GetReminderHourAsync(cancellationToken);
    }

    /// <summary>
    /// Un passage : un scope dedie au service de planification SMS.
    /// </summary>
    private async Task SweepAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopeFactory.CreateScope();
        var schedule = scope.ServiceProvider.GetRequiredService<SmsScheduleService>();
        var queued = await schedule.QueueAppointmentRemindersAsync(cancellationToken);
        LogSwept(queued);
    }

    [LoggerMessage(EventId = 6350, Level = LogLevel.Information,
        Message = "Rappels RDV J-1 : {Count} SMS mis en file")]
    private partial void LogSwept(int count);

    [LoggerMessage(EventId = 6351, Level = LogLevel.Error,
        Message = "Balayage des rappels RDV interrompu — reprise a la passe suivante")]
    private partial void LogSweepFailed(Exception exception);
}
