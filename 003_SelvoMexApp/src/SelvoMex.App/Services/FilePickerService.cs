/*
 * Builds Windows open and save dialogs from a label and a list of extensions. It returns the
 * chosen path or paths, or null or an empty list when the user cancels.
 */
using Microsoft.Win32;

namespace SelvoMex.App.Services;

public sealed class FilePickerService : IFilePickerService
{
    private const char FilterPartSeparator = '|';
    private const char MaskSeparator = ';';

    public string? PickFile(string filterLabel, IReadOnlyList<string> extensions)
    {
        ArgumentNullException.ThrowIfNull(extensions);

        // Each extension has its leading asterisks and dots stripped, so "pdf", ".pdf" and "*.pdf"
        // all become "*.pdf". For example, label "Images" with ["pdf","png"] gives the filter
        // "Images|*.pdf;*.png".
        var dialog = new OpenFileDialog
        {
            Filter = filterLabel + FilterPartSeparator + string.Join(MaskSeparator, extensions.Select(e => "*." + e.TrimStart('*', '.'))),
            Multiselect = false,
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> PickFiles(string filterLabel, IReadOnlyList<string> extensions)
    {
        ArgumentNullException.ThrowIfNull(extensions);

        var dialog = new OpenFileDialog
        {
            Filter = filterLabel + FilterPartSeparator + string.Join(MaskSeparator, extensions.Select(e => "*." + e.TrimStart('*', '.'))),
            Multiselect = true,
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public string? PickSaveFile(string filterLabel, string extension, string suggestedFileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);

        // The save dialog takes a single extension, normalised the same way. It is appended when
        // the typed name lacks one, and overwriting an existing file asks for confirmation.
        var dialog = new SaveFileDialog
        {
            Filter = filterLabel + FilterPartSeparator + "*." + extension.TrimStart('*', '.'),
            FileName = suggestedFileName,
            AddExtension = true,
            DefaultExt = extension.TrimStart('*', '.'),
            OverwritePrompt = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
