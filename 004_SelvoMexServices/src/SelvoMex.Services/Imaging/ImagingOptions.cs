using SelvoMex.Services.Settings;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Configuration for imaging storage
/// </summary>
public sealed class ImagingOptions
{
    /// <summary>Root directory for all imaging files and thumbnails.</summary>
    public string StorageDirectory { get; init; } = SettingsOptions.DefaultStorageDirectory;

    /// <summary>
    /// This is the first segment of every stored relative path, so renaming it breaks resolution of
    /// paths already saved.
    /// </summary>
    public const string ImageFolderName = "Patients";

    /// <summary>
    /// This folder nests under the image folder as "Patients/.thumbs". The leading dot hides it
    /// from default listings on Unix-like systems.
    /// </summary>
    public const string ThumbnailFolderName = ".thumbs";

    /// <summary>Maximum accepted size of an <b>original</b> image in bytes. Exceeded uploads are rejected via <see cref="ImagingOperationStatus.ImageTooLarge"/>.</summary>
    public const long MaxImageBytes = 50L * 1024 * 1024;

    /// <summary>Maximum accepted size of an <b>original</b> image in megabytes (50 MiB).</summary>
    public const int MaxImageMegabytes = (int)(MaxImageBytes / (1024 * 1024));

    /// <summary>Side length (in pixels) of the square thumbnail generated for every image.</summary>
    public const int ThumbnailSize = 240;

    /// <summary>Maximum length of an image's free-text notes.</summary>
    public const int MaxNotesLength = 500;
}
