namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// Represents a data transfer object (DTO) containing the metadata extracted
/// from a backup archive after validating its structural, checksum, and compatibility integrity.
/// </summary>
public sealed record RestoreValidationDto(
    bool IsValid,
    string? ErrorCode,
    string? ArchiveSchemaVersion,
    string? ApplicationSchemaVersion,
    DateTime? CreatedAtUtc,
    int EntryCount,
    long TotalBytes);
