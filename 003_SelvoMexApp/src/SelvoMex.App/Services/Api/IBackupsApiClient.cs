using SelvoMex.Domain.Contracts.Backups;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Manual backup and archive restore triggerable from Settings, with backup history.
/// </summary>
public interface IBackupsApiClient
{
    /// <summary>Backup history.</summary>
    Task<IReadOnlyList<BackupDto>> GetHistoryAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs one backup on demand and returns its history row.</summary>
    Task<BackupDto> TriggerBackupAsync(CancellationToken cancellationToken = default);

    /// <summary>Archives the operator may offer for restore.</summary>
    Task<IReadOnlyList<RestoreCandidateDto>> ListRestoreCandidatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks whether an archive can be restored, without changing anything.</summary>
    Task<RestoreValidationDto> ValidateRestoreAsync(ValidateRestoreRequest request, CancellationToken cancellationToken = default);

    /// <summary>Replaces the current database with an archive.</summary>
    Task<RestoreReportDto> RestoreAsync(RestoreRequest request, CancellationToken cancellationToken = default);
}
