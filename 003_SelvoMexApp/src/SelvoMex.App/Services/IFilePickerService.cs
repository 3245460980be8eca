namespace SelvoMex.App.Services;

/// <summary>
/// Abstraction over opening native Windows file pickers, keeping these modal instances
/// testable without a live shell dialog.
/// </summary>
public interface IFilePickerService
{
    /// <summary>
    /// Lets the user pick one existing file under a localized filter label. Returns the full
    /// local path of the chosen file, or <see langword="null"/> when the dialog was cancelled.
    /// </summary>
    /// <param name="filterLabel">Already-resolved label of the file-type filter entry.</param>
    /// <param name="extensions">Allowed extensions, without the leading dot.</param>
    string? PickFile(string filterLabel, IReadOnlyList<string> extensions);

    /// <summary>
    /// Like <see cref="PickFile"/> but lets the operator select several files at once. Returns
    /// the full local paths of the chosen files, or an empty list when the dialog was
    /// cancelled.
    /// </summary>
    /// <param name="filterLabel">Already-resolved label of the file-type filter entry.</param>
    /// <param name="extensions">Allowed extensions, without the leading dot.</param>
    IReadOnlyList<string> PickFiles(string filterLabel, IReadOnlyList<string> extensions);

    /// <summary>
    /// Lets the user choose a destination path for a new file. Returns the chosen full path
    /// with the requested extension applied when missing, or <see langword="null"/> when the
    /// dialog was cancelled.
    /// </summary>
    /// <param name="filterLabel">Already-resolved label of the file-type filter entry.</param>
    /// <param name="extension">Extension to enforce, without the leading dot.</param>
    /// <param name="suggestedFileName">Pre-filled file name shown to the operator.</param>
    string? PickSaveFile(string filterLabel, string extension, string suggestedFileName);
}
