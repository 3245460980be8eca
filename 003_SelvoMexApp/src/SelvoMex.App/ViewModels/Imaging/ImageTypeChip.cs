/*
 * Builds the fixed set of image-type filter chips and keeps their display labels in step with a
 * localization service. CreateDefaults makes one chip with no type, selected from the start, plus
 * one chip per listed image type, then labels each through ApplyLabels, which can be called again
 * later to refresh LabelText.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// A selectable image type shown as a chip in the patient image gallery. <c>null</c> denotes the
/// implicit "all types" filter.
/// </summary>
public sealed partial class ImageTypeChip : ObservableObject
{
    /// <summary>Thumbnail tile width in DIPs.</summary>
    internal const int ThumbnailWidth = 240;

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private string labelText = string.Empty;

    /// <summary>
    /// Private, so chips come only from CreateDefaults; Type never changes afterwards.
    /// </summary>
    private ImageTypeChip(ImageType? type) => Type = type;

    public ImageType? Type { get; }

    public static IReadOnlyList<ImageTypeChip> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // Only the null-type chip starts selected; the other four start unselected.
        var chips = new[]
        {
            new ImageTypeChip(null) { IsSelected = true },
            new ImageTypeChip(ImageType.Retroalveolar),
            new ImageTypeChip(ImageType.Photo),
            new ImageTypeChip(ImageType.Panoramic),
            new ImageTypeChip(ImageType.Other),
        };

        foreach (var chip in chips)
            chip.ApplyLabels(localization);

        return chips;
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // A typed chip gets its formatted type name, while the null chip gets the "all types"
        // resource string.
        LabelText = Type is { } type
            ? ImagingText.FormatType(localization, type)
            : localization.GetString("Imaging_Filter_AllTypes");
    }
}
