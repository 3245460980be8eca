namespace SelvoMex.Services.Backup;

/// <summary>
/// Manifeste d'une archive (RG-M17-002) : date, derniere migration appliquee, version de <c>pg_dump</c> et
/// entrees controlees a la verification et a la restauration.
/// </summary>
public sealed record BackupManifest(
    DateTime CreatedAtUtc,
    string? SchemaVersion,
    string PgDumpVersion,
    IReadOnlyList<BackupManifestEntry> Entries);
