using System.Diagnostics.CodeAnalysis;

using SelvoMex.Domain.Abstractions;
using SelvoMex.Services.Licensing;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Server.Workers;

/// <summary>
/// Controle quotidien de licence : a l'heure locale planifiee (00:45), rafraichit
/// le dernier statut connu via <see cref="ILicenseService.RefreshRemoteStatusAsync"/>. Meme
/// patron que <see cref="NoShowWorker"/> : premier controle peu apres le demarrage, garde
/// post-execution, puis calcul du prochain creneau depuis l'heure de Paris reelle (RG-SYS05).
/// </summary>
public sealed partial class LicenseCheckWorker : BackgroundService
{
    /// <summary>Heure locale de controle quotidien.</summary>
    public static readonly TimeOnly ScheduledTime = new(0, 45);

    /// <summary>Marge post-execution : pas de second controle rapide.</summary>
    private static readonly TimeSpan PostRunGuardDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Premier controle apres demarrage : un poste eteint a l'heure de controle rattrape
    /// au redemarrage.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(90);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SelvoMex.Domain.Abstractions.IClock _clock;
    private readonly ILogger<LicenseCheckWorker> _logger;

    public LicenseCheckWorker(
        IServiceScopeFactory scopeFactory,
        SelvoMex.Domain.Abstractions.IClock clock,
        ILogger<LicenseCheckWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Temps d'attente jusqu'au prochain passage quotidien a <paramref name="scheduledTime"/>
    /// dans le fuseau du <paramref name="localNow"/> fourni (RG-SYS05). Retourne un
    /// <see cref="TimeSpan"/> strictement positif : si l'heure du jour est deja passee (ou egale),
    /// c'est celle du lendemain qui est retenue.
    /// </summary>
    public static TimeSpan GetDelayUntilNextRun(DateTime localNow, TimeOnly scheduledTime)
    {
        // Example: localNow 00:30 gives 15 min to 00:45. localNow exactly 00:45 gives 24 h.
        // localNow 10:00 gives 14 h 45.
        var today = localNow.Date.Add(scheduledTime.ToTimeSpan());
        var next = today > localNow ? today : today.AddDays(1);
        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Planification quotidienne depuis l'heure de Paris reelle (RG-SYS05), jamais FromHours(24).
        // Premiere attente : StartupDelay (demarrage rattrape) ; ensuite le prochain creneau
        // est calcule depuis l'heure reelle — apres un controle, le prochain est forcement le
        // lendemain.
        var initialDelay = StartupDelay;

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The first pass runs 90 s after any start, so the status is refreshed at each
                // start as well as daily at 00:45.
                await Task.Delay(initialDelay, stoppingToken);
                await CheckAsync(stoppingToken);

                // This pause keeps the recomputed delay from landing on today's 00:45 again. One
                // minute after the check the slot is past, and the next wait is about 23 h 58.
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
                LogCheckFailed(exception);
            }

            // This line is also reached after a failure, so a failed check waits for the next
            // 00:45 rather than retrying sooner. Unlike the other workers, the next delay is not
            // logged.
            initialDelay = GetDelayUntilNextRun(_clock.LocalNow, ScheduledTime);
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        await license.RefreshRemoteStatusAsync(cancellationToken);
    }

    [LoggerMessage(EventId = 6740, Level = LogLevel.Warning,
        Message = "Controle de licence en echec - aucune restriction appliquee, nouvel essai au prochain creneau")]
    private partial void LogCheckFailed(Exception exception);
}
