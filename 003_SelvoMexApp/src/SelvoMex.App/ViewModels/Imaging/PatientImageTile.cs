using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Helpers;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// One tile of the patient's image library: a row plus its FORMATTED text
/// and its thumbnail.
/// </summary>
/// <remarks>
/// A missing file is reported, never failed: the library lists the row
/// either way.
/// </remarks>
public sealed partial class PatientImageTile : ObservableObject
{
    /// <summary>
    /// Called on every IsSelected change, both to true and to false, with the tile itself.
    /// </summary>
    private readonly Action<PatientImageTile>? _onSelectionChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private BitmapSource? thumbnail;

    [ObservableProperty]
    private bool isMissing;

    [ObservableProperty]
    private bool isUnreachable;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>
    /// Private so that construction goes through From, which null-checks its arguments.
    /// </summary>
    private PatientImageTile(
        LocalizationService localization,
        PatientImageRowDto dto,
        Action<PatientImageTile>? onSelectionChanged)
    {
        _onSelectionChanged = onSelectionChanged;

        Row = dto;
        Id = dto.Id;
        Type = dto.Type;
        CapturedDate = dto.CapturedDate;
        ToothNumber = dto.ToothNumber;
        ConsultationId = dto.ConsultationId;
        SizeBytes = dto.SizeBytes;
        Notes = dto.Notes;
        IsDeleted = dto.IsDeleted;

        TypeText = ImagingText.FormatType(localization, dto.Type);
        DateText = ImagingText.FormatDate(dto.CapturedDate);
        ToothText = ImagingText.FormatTooth(dto.ToothNumber);
        SizeText = ImagingText.FormatSize(localization, dto.SizeBytes);
        ConsultationText = ImagingText.OrDash(localization, dto.ConsultationLabel);

        // Assigning the backing field raises no change notification. That is fine here because
        // nothing can be subscribed yet.
        this.isMissing = dto.IsFileMissing;

        // A missing file is known at row load, before any thumbnail decode,
        // so the tile starts on its missing state rather than flashing
        // through loading.
        if (dto.IsFileMissing)
        {
            // Same message key as ApplyMissing, so a missing file reads the same whether it was
            // known at load or found later.
            this.statusText = localization.GetErrorMessage("ERR_M11_06");
        }
    }

    /// <summary>Gets the raw row, for openers and commands.</summary>
    public PatientImageRowDto Row { get; }

    public int Id { get; }

    public ImageType Type { get; }

    public DateOnly CapturedDate { get; }

    public int? ToothNumber { get; }

    public int? ConsultationId { get; }

    public int SizeBytes { get; }

    public string? Notes { get; }

    public bool IsDeleted { get; }

    public string TypeText { get; }

    public string DateText { get; }

    public string ToothText { get; }

    public string SizeText { get; }

    public string ConsultationText { get; }

    /// <summary>
    /// True only when a tooth number exists, since FormatTooth returns empty for null.
    /// </summary>
    public bool HasTooth => ToothText.Length > 0;

    /// <summary>
    /// Gets a value indicating whether a decoded thumbnail is present.
    /// </summary>
    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>Renders a bare row as a tile, ahead of its thumbnail decode.</summary>
    public static PatientImageTile From(
        LocalizationService localization,
        PatientImageRowDto dto,
        Action<PatientImageTile>? onSelectionChanged = null)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);

        return new PatientImageTile(localization, dto, onSelectionChanged);
    }

    /// <summary>
    /// Composes the "type · date" line a picker row reads by.
    /// </summary>
    public string ComposeLabel(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The argument order, type then date, must match the placeholders in the resource string.
        return localization.GetFormattedString("Imaging_Selection_Label", [TypeText, DateText]);
    }

    /// <summary>Brings a decoded thumbnail into the tile, retiring any state that predates the bytes.</summary>
    public void ApplyThumbnail(BitmapSource decoded)
    {
        // Setting Thumbnail also raises HasThumbnail through NotifyPropertyChangedFor.
        this.Thumbnail = decoded;
        this.IsMissing = false;
        this.IsUnreachable = false;
        this.StatusText = string.Empty;
    }

    /// <summary>Marks the tile's file absent on disk.</summary>
    public void ApplyMissing(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // Clearing the thumbnail makes HasThumbnail false, so no stale image shows beside the
        // missing state.
        this.Thumbnail = null;
        this.IsMissing = true;
        this.IsUnreachable = false;
        this.StatusText = localization.GetErrorMessage("ERR_M11_06");
    }

    /// <summary>Marks the tile's thumbnail unavailable without calling its file missing.</summary>
    public void ApplyUnreachable(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        this.Thumbnail = null;
        // The Apply methods keep IsMissing and IsUnreachable mutually exclusive; at most one is
        // true.
        this.IsMissing = false;
        this.IsUnreachable = true;
        this.StatusText = localization.GetString("Imaging_Thumbnail_Unavailable");
    }

    partial void OnIsSelectedChanged(bool value)
    {
        // Passing the tile lets one callback serve every tile in the library.
        _onSelectionChanged?.Invoke(this);
    }
}
