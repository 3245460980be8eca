namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// Represents a request to validate a backup archive before performing a restore.
/// </summary>
/// <param Name="ArchivePath">The local filesystem path of the backup archive to validate.</param>
/// <param Name="Passphrase">An optional passphrase required to decrypt and unlock the backup archive, null if unencrypted.</param>
public sealed record ValidateRestoreRequest(
    string ArchivePath,
    string? Passphrase);
