namespace SelvoMex.Domain.Abstractions;

/// <summary>
/// Produces a consistent extract of the live database (objective 10.1.1).
/// </summary>
public interface IDbSnapshotProvider
{
    /// <summary>Writes a consistent snapshot of the live database to the destination file.</summary>
    /// <param name="destinationFile">Absolute path of the snapshot file to produce.</param>
    /// <param name="cancellationToken">Cancels the snapshot.</param>
    /// <returns>Description of the snapshot.</returns>
    Task<DbSnapshotInfo> TakeSnapshotAsync(string destinationFile, CancellationToken cancellationToken = default);
}
