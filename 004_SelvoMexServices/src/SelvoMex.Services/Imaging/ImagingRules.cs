using System;
using System.IO;
using System.Linq;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Pure, stateless rules of the imaging module: format restrictions and the
/// storage path conventions, defined here so that every layer (and the unit
/// tests) applies exactly the same ones.
/// </summary>
public static class ImagingRules
{
    /// <summary>MIME type of the PNG format.</summary>
    public const string PngContentType = "image/png";

    /// <summary>MIME type of the JPEG format.</summary>
    public const string JpegContentType = "image/jpeg";

    /// <summary>Number of header bytes needed for the magic number signatures.</summary>
    public const int SignatureLength = 8;

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static ReadOnlySpan<byte> JpegSignature => [0xFF, 0xD8, 0xFF];

    /// <summary>
    /// Detects a supported image format by its magic number signature, which is
    /// the server's only source of truth – the client may declare anything.
    /// </summary>
    /// <param name="content">Beggining of the file content (at least <see cref="SignatureLength"/> bytes).</param>
    /// <returns>The canonical extension and MIME type, or <see langword="null"/> if the signature is unknown.</returns>
    public static (string Extension, string ContentType)? DetectFormat(ReadOnlySpan<byte> content)
    {
        // Content shorter than a signature never matches, so a truncated header yields null
        // instead of throwing.
        if (content.StartsWith(PngSignature))
        {
            return (".png", PngContentType);
        }

        if (content.StartsWith(JpegSignature))
        {
            return (".jpg", JpegContentType);
        }

        return null;
    }

    /// <summary>Maps a stored (original or thumbnail) relative path to its MIME type by extension, for serving files. Limited to the supported formats; recognized independently of the current (mutable) image format.</summary>
    public static string? ContentTypeForPath(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return null;
        }

        string extension = Path.GetExtension(relativePath);

        if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase))
        {
            return PngContentType;
        }

        // Any other extension, including ".jpeg", maps to null.
        return string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ? JpegContentType : null;
    }


    /// <summary>
    /// Invariant culture keeps the digits ASCII under any thread culture. Patient 42 becomes
    /// "00000042", and the "N" format writes the Guid as 32 hex digits without hyphens.
    /// </summary>
    public static string BuildRelativePath(int patientId, DateOnly capturedDate, Guid fileId, string extension)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{ImagingOptions.ImageFolderName}/{patientId:D8}/{capturedDate.Year:D4}-{capturedDate.Month:D2}/{fileId:N}{extension}");

    /// <summary>
    /// Thumbnails are always PNG and keyed only by file id, whatever the original's format.
    /// </summary>
    public static string BuildThumbnailRelativePath(Guid fileId)
        => $"{ImagingOptions.ImageFolderName}/{ImagingOptions.ThumbnailFolderName}/{fileId:N}.png";

    /// <summary>
    /// Resolves a relative path to a full path within the storage directory, guarding against directory traversal,
    /// so that an unsuitable path read from the database cannot escape it.
    /// </summary>
    /// <param name="fullPath">The resolved full path, or an empty string when <paramref name="relativePath"/> escapes <paramref name="storageDirectory"/>.</param>
    public static bool TryResolveStoragePath(string storageDirectory, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;           

        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        string root = Path.GetFullPath(storageDirectory);
        // GetFullPath collapses ".." segments before the check runs. An absolute relativePath
        // makes Combine discard root, and the check then rejects it.
        string combined = Path.GetFullPath(Path.Combine(root, relativePath));

        // The separator is appended so that a sibling such as "<root>-old" fails the prefix test;
        // the root itself also fails, since the resolved path never ends with a separator.
        if (!combined.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        fullPath = combined;

        return true;
    }
}
