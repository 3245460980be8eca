namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// Represents a data transfer object containing the result of an executed database restore.
/// </summary>
public sealed record RestoreReportDto(
    bool Success,
    string? ErrorCode,
    string? PrecautionBackupPath,
    string? RestoredSchemaVersion,
    bool RequiresLicenseReactivation);
