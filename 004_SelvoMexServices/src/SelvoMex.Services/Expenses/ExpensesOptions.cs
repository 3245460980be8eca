using SelvoMex.Services.Settings;

namespace SelvoMex.Services.Expenses;

// Attachment storage options for expenses.
public sealed class ExpensesOptions
{
    // Folder name under StorageDirectory where expense attachments are written.
    public const string AttachmentFolderName = "Expenses";

    // Storage directory; defaults to SettingsOptions.DefaultStorageDirectory.
    public string StorageDirectory { get; init; } = SettingsOptions.DefaultStorageDirectory;
}
