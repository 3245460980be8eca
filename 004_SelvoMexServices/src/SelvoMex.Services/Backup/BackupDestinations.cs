namespace SelvoMex.Services.Backup;

/// <summary>
/// Choix de la destination externe d'une archive (RG-M17-009), recalcule a chaque sauvegarde, sans E/S
/// hors des tests de presence.
/// </summary>
public static class BackupDestinations
{
    /// <summary>
    /// Destination externe a utiliser, ou <c>null</c> si elle est absente : chemin non configure, volume du
    /// chemin absolu retire, ou chemin relatif sans volume amovible pret (il se place alors sur le premier).
    /// </summary>
    public static string? Resolve(string? externalPath, IEnumerable<ExternalVolume> volumes)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        if (string.IsNullOrWhiteSpace(externalPath))
        {
            return null;
        }

        if (Path.IsPathRooted(externalPath))
        {
            string? root = Path.GetPathRoot(externalPath);
            return root is not null && Directory.Exists(root) ? externalPath : null;
        }

        ExternalVolume? volume = volumes.FirstOrDefault(v => v.IsReady);
        return volume is null ? null : Path.Combine(volume.RootPath, externalPath);
    }

    /// <summary>Vrai si la destination a la place de l'archive (RG-M17-018).</summary>
    public static bool HasEnoughSpace(string destination, long archiveLength, long availableBytes)
    {
        ArgumentException.ThrowIfNullOrEmpty(destination);
        return availableBytes >= archiveLength;
    }
}
