using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Services.Backup;
using Microsoft.Extensions.DependencyInjection;

namespace SelvoMex.Server.Backups;

/// <summary>
/// Runs a backup inside its own service scope and, once a backup has been executed,
/// broadcasts a BackupCompleted event.
/// Each execution resolves Data services from a scoped service-provider.
/// </summary>
public sealed class BackupRunner
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBroadcaster _eventBroadcaster;
    private readonly IClock _clock;

    public BackupRunner(
        IServiceScopeFactory scopeFactory,
        IEventBroadcaster eventBroadcaster,
        IClock clock)
    {
        _scopeFactory     = scopeFactory;
        _eventBroadcaster = eventBroadcaster;
        _clock            = clock;
    }

    /// <summary>
    /// Executes the backup with its own lifecycle-independent DI scope.
    /// Returns the result so callers can report back.
    /// </summary>
    public async Task<BackupRunResult> RunAsync(BackupTrigger trigger, CancellationToken cancellationToken = default)
    {
        // The scope is disposed in the finally block before any broadcast, so scoped services
        // never outlive the backup itself. If RunBackupAsync throws, the scope is still disposed,
        // the exception propagates and no event is sent.
        var scope   = _scopeFactory.CreateAsyncScope();
        BackupRunResult result;
        try
        {
            var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
            result = await backupService.RunBackupAsync(trigger, cancellationToken);
        }
        finally
        {
            await scope.DisposeAsync();
        }

        // SelvoMex 1.2 (Operations) объявляет BackupCompleted — публикуем после
        // завершения RunBackupAsync, чтобы payload был фиксированным (Id/Local/External/размер).
        if (result.Outcome == BackupRunOutcome.Completed && result.Backup is { } backup)
        {
            // Capacity 2 covers the local and the external path. A missing path is skipped, so
            // Destinations can be empty.
            var paths = new List<string>(2);
            if (backup.LocalPath is { } local) paths.Add(local);
            if (backup.ExternalPath is { } external) paths.Add(external);

            // A missing size is reported as 0 and a missing finish time as the current clock time.
            // If broadcasting throws, the result is not returned even though the backup finished.
            await _eventBroadcaster.BroadcastAsync(
                new BackupCompleted(
                    EventId:           Guid.NewGuid(),
                    OccurredAtUtc:     _clock.UtcNow,
                    SourceWorkstationId: Guid.Empty,
                    BackupId:          backup.Id,
                    Success:           backup.Success,
                    Destinations:      paths,
                    SizeBytes:         backup.SizeBytes ?? 0L,
                    FinishedAtUtc:     backup.FinishedAtUtc ?? _clock.UtcNow),
                cancellationToken);
        }

        // Outcomes other than Completed, and Completed results without a Backup, return with no
        // event.
        return result;
    }
}
