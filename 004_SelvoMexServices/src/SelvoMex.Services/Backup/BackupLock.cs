namespace SelvoMex.Services.Backup;

/// <summary>
/// Verrou d'instance partage des sauvegardes et restaurations : une seule operation a la fois (RG-M17-014).
/// </summary>
public sealed class BackupLock
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>Prend le verrou sans attendre ; <c>false</c> si une operation est deja en cours.</summary>
    public bool TryAcquire() => _semaphore.Wait(0);

    /// <summary>Rend le verrou pris par <see cref="TryAcquire"/>.</summary>
    public void Release() => _semaphore.Release();
}
