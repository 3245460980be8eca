namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// One backup file available for restore.
/// Either a file on the local backup folder or on the external one.
/// </summary>
public sealed record RestoreCandidateDto(
    string FilePath,
    string FileName,
    DateTime? CreatedAtLocal,
    long SizeBytes,
    bool IsExternal);
