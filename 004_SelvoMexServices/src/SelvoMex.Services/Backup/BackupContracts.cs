/*
 * Declares the backup and restore contracts. IBackupService runs a backup for a given trigger and
 * lists past runs. IRestoreService lists candidates, validates a request and performs the restore,
 * reporting through the settings module's result and context types.
 */
using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Settings;

namespace SelvoMex.Services.Backup;

public interface IBackupService
{
    Task<BackupRunResult> RunBackupAsync(BackupTrigger trigger, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BackupDto>> GetHistoryAsync(int limit, CancellationToken cancellationToken = default);
}

public interface IRestoreService
{
    Task<IReadOnlyList<RestoreCandidateDto>> ListCandidatesAsync(CancellationToken cancellationToken = default);

    Task<RestoreValidationDto> ValidateAsync(ValidateRestoreRequest request, CancellationToken cancellationToken = default);

    Task<SettingOperationResult<RestoreReportDto>> RestoreAsync(
        RestoreRequest request,
        SettingActionContext context,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values start at 1, so a zero default matches no outcome.
/// </summary>
public enum BackupRunOutcome
{
    Completed = 1,
    SkippedAlreadyDoneToday = 2,
    AlreadyRunning = 3
}
