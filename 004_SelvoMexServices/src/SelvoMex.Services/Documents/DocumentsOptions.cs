/*
 * Holds the fixed archive subfolder name and a storage root that defaults from SettingsOptions.
 */
using SelvoMex.Services.Settings;

namespace SelvoMex.Services.Documents;

public sealed class DocumentsOptions
{
    public const string ArchiveFolderName = "Documents";
    public string StorageDirectory { get; init; } = SettingsOptions.DefaultStorageDirectory;
}
