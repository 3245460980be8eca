/*
 * Holds one file's state in the import queue as bindable flags and a status text. An entry is
 * created with From, then moved through BeginTransfer and then Succeed or Fail. Succeed clears
 * IsFailed and Fail clears IsSucceeded, so at most one outcome flag is set at a time.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Jedna datoteka u redu za prenos: naziv, napredak i ishod.
/// </summary>
public sealed partial class ImageImportEntry : ObservableObject
{
    private ImageImportEntry(string fullPath)
    {
        FullPath = fullPath;
        FileName = Path.GetFileName(fullPath);
    }

    public string FullPath { get; }
    public string FileName { get; }

    [ObservableProperty]
    private bool isTransferring;

    /// <summary>
    /// IsDone is notified only when IsSucceeded changes. A change to IsFailed alone raises no
    /// IsDone notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    private bool isSucceeded;

    [ObservableProperty]
    private bool isFailed;

    [ObservableProperty]
    private string statusText = string.Empty;

    public bool IsDone => IsSucceeded || IsFailed;

    public static ImageImportEntry From(string fullPath)
    {
        return new ImageImportEntry(fullPath);
    }

    public void BeginTransfer(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        IsTransferring = true;
        // Clearing IsFailed lets a failed entry be retried, while IsSucceeded is left unchanged.
        IsFailed = false;
        StatusText = localization.GetString("Imaging_Import_Transferring");
    }

    public void Succeed(LocalizationService localization, string? warning)
    {
        ArgumentNullException.ThrowIfNull(localization);

        IsTransferring = false;
        IsFailed = false;
        IsSucceeded = true;
        // A non-null warning replaces the done text, so a successful entry with a warning shows
        // only the warning.
        StatusText = warning ?? localization.GetString("Imaging_Import_Done");
    }

    public void Fail(string message)
    {
        IsTransferring = false;
        IsSucceeded = false;
        IsFailed = true;
        StatusText = message;
    }
}
