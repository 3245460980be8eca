using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// Read-only view of a backup run — only the fields the UI needs.
/// </summary>
public sealed record BackupDto(
    int Id,
    DateTime StartedAtUtc,
    DateTime? FinishedAtUtc,
    bool Success,
    BackupTrigger TriggeredBy,
    string LocalPath,
    string? ExternalPath,
    int? SizeBytes,
    string? ErrorMessage);
