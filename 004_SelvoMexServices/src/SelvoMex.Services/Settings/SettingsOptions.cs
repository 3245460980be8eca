using SelvoMex.Services.Backup;

namespace SelvoMex.Services.Settings;

/// <summary>
/// Global application settings that live in the configuration file.
/// </summary>
public sealed class SettingsOptions
{
    /// <summary>Default place the backup storage directory is resolved against when unset.</summary>
    public static string DefaultStorageDirectory => BackupOptions.DefaultStorageDirectory;

    /// <summary>
    /// The directory where backups are stored. Defaults to <see cref="DefaultStorageDirectory"/>.
    /// </summary>
    public string StorageDirectory { get; init; } = DefaultStorageDirectory;
}
