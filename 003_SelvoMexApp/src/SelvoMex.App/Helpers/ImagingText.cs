using System;
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Helpers;

/// <summary>
/// Pure text formatting for the clinical-imaging workspace. Every value is
/// returned raw; no styling is done here.
/// </summary>
internal static class ImagingText
{
    // ------------------------------------------------------------------
    // Display formats. Pinned so no captured date follows the operating
    // system culture.
    // ------------------------------------------------------------------

    private const string DateFormat = "dd/MM/yyyy";
    private const int ShortHashLength = 12;

    /// <summary>Renders a capture date as DD/MM/YYYY, culture-invariant.</summary>
    internal static string FormatDate(DateOnly value)
    {
        return value.ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Renders a count with the current culture's grouping separators.
    /// </summary>
    internal static string FormatCount(int value)
    {
        return value.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Renders a stored byte count to whole kilobytes or one-decimal
    /// megabytes.
    /// </summary>
    internal static string FormatSize(LocalizationService localization, int sizeBytes)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The cut-off is 1 MiB (1,048,576 bytes). Just under it, 1,048,575 bytes rounds to 1,024
        // KB rather than switching to 1.0 MB.
        if (sizeBytes < 1024 * 1024)
        {
            // A 900-byte attachment is a real image; never display `0 KB`.
            int kilobytes = Math.Max(1, (int)Math.Round(sizeBytes / 1024.0));
            return localization.GetFormattedString("Imaging_Size_Kilobytes", kilobytes.ToString("N0", CultureInfo.CurrentCulture));
        }

        // For example, 1,572,864 bytes becomes 1.5 MB, shown with one decimal in the current
        // culture.
        double megabytes = sizeBytes / (1024.0 * 1024.0);
        return localization.GetFormattedString("Imaging_Size_Megabytes", megabytes.ToString("N1", CultureInfo.CurrentCulture));
    }

    /// <summary>A tile title names the image, not just its category.</summary>
    internal static string FormatType(LocalizationService localization, ImageType type)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The resource key is built from the enum member name, so renaming an ImageType member
        // changes which label is looked up.
        return localization.GetEnumLabel("ImageType_" + type);
    }

    /// <summary>
    /// A tooth attachment is its number; empty when none exists.
    /// </summary>
    internal static string FormatTooth(int? toothNumber)
    {
        // Invariant culture, so a tooth number never picks up grouping separators or
        // culture-specific digits.
        return toothNumber is null ? string.Empty : toothNumber.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The shared dash fallback, so tooth and consultation read alike.</summary>
    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);

        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue") : value;
    }

    // ------------------------------------------------------------------
    // Checksum
    // ------------------------------------------------------------------

    /// <summary>
    /// First dozen characters of the SHA-256, uppercase. Twelve characters is
    /// enough to recognize a file at a glance without pretending to be a
    /// verifiable signature.
    /// </summary>
    internal static string FormatShortHash(string? sha256)
    {
        // A null or empty hash gives an empty string. A hash shorter than twelve characters is
        // returned whole rather than throwing.
        return string.IsNullOrEmpty(sha256)
            ? string.Empty
            : sha256[..Math.Min(ShortHashLength, sha256.Length)].ToUpperInvariant();
    }

    /// <summary>
    /// Resolves an API failure to its localized message, passing the error
    /// argument along when one is present.
    /// </summary>
    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        // The formatted message is used only when ErrorArgument is non-null. Otherwise the plain
        // message for the code is used.
        if (exception.ErrorArgument is { } argument)
        {
            return localization.GetFormattedErrorMessage(exception.ErrorCode, argument);
        }

        return localization.GetErrorMessage(exception.ErrorCode);
    }
}
