/*
 * Builds the fixed list of image-type choices for the import pane, each paired with a localized
 * label. CreateDefaults makes one option per type and labels each one. ApplyLabels can be called
 * again later to relabel an option, and because LabelText is observable, bound views pick up the
 * new text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Jedna opcija vrste snimka u oknu uvoza.
/// </summary>
public sealed partial class ImageTypeOption : ObservableObject
{
    private ImageTypeOption(ImageType type)
    {
        Type = type;
    }

    public ImageType Type { get; }

    [ObservableProperty]
    private string labelText = string.Empty;

    /// <summary>
    /// Izgradi podrazumijevane opcije vrste.
    /// </summary>
    public static IReadOnlyList<ImageTypeOption> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The array order is the order the four options are returned in.
        var options = new[]
        {
            new ImageTypeOption(ImageType.Panoramic),
            new ImageTypeOption(ImageType.Retroalveolar),
            new ImageTypeOption(ImageType.Photo),
            new ImageTypeOption(ImageType.Other)
        };

        foreach (var option in options)
        {
            option.ApplyLabels(localization);
        }

        return options;
    }

    /// <summary>
    /// Postavi lokalizovani tekst vrste.
    /// </summary>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The label text comes from ImagingText.FormatType for this option's Type.
        LabelText = ImagingText.FormatType(localization, Type);
    }
}
