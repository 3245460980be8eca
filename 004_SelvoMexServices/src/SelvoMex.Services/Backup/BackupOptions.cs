namespace SelvoMex.Services.Backup;

/// <summary>
/// Reglages des sauvegardes M17, construits au demarrage (Program.cs) : connexion et outils PostgreSQL,
/// phrase de chiffrement, repertoires local et externe, heure de la sauvegarde quotidienne.
/// </summary>
public sealed class BackupOptions
{
    /// <summary>Heure locale de la sauvegarde quotidienne quand <c>Backup:ScheduledTime</c> est absente.</summary>
    public static readonly TimeOnly DefaultScheduledTime = new(23, 0);

    /// <summary>Racine des donnees du serveur : <c>%ProgramData%\SelvoMex</c> (sous Linux, <c>/usr/share/SelvoMex</c>).</summary>
    public static string DefaultDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvoMex");

    /// <summary>Arborescence Storage (documents, images, pieces jointes, logo, licence), incluse dans chaque archive.</summary>
    public static string DefaultStorageDirectory { get; } = Path.Combine(DefaultDataDirectory, "Storage");

    /// <summary>Chaine de connexion Npgsql de la base sauvegardee.</summary>
    public string ConnectionString { get; init; } = string.Empty;

    /// <summary>Phrase de chiffrement des archives (<c>Backup:Passphrase</c>).</summary>
    public string Passphrase { get; init; } = string.Empty;

    /// <summary>Repertoire de <c>pg_dump</c> et <c>pg_restore</c> (<c>Backup:PgToolsBin</c>).</summary>
    public string PgToolsBin { get; init; } = string.Empty;

    /// <summary>Destination externe, copie SUPPLEMENTAIRE de chaque archive ; <c>null</c> : pas de copie.</summary>
    public string? ExternalPath { get; init; }

    /// <summary>Heure locale de la sauvegarde quotidienne.</summary>
    public TimeOnly ScheduledTime { get; init; } = DefaultScheduledTime;

    /// <summary>Arborescence Storage sauvegardee avec la base.</summary>
    public string StorageDirectory { get; init; } = DefaultStorageDirectory;

    /// <summary>Repertoire local des archives, toujours ecrit (RG-M17-008).</summary>
    public string LocalDirectory { get; init; } = Path.Combine(DefaultDataDirectory, "Backups");
}
