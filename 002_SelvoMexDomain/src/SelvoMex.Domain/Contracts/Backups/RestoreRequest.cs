namespace SelvoMex.Domain.Contracts.Backups;

/// <summary>
/// Represents a request to restore a backup archive into the active clinic database.
/// </summary>
/// <param Name="ArchivePath">The path of the backup archive to restore.</param>
/// <param Name="Passphrase">An optional decryption passphrase.</param>
/// <param Name="Confirmation">The explicit confirmation text for the irreversible overwrite.</param>
public sealed record RestoreRequest(
    string ArchivePath,
    string? Passphrase,
    string Confirmation);
