using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Sms;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>
/// Immutable, presentation-ready view of one row in the template manager. The
/// two language bodies and their segment counts are pre-resolved so the
/// DataTemplate has nothing to compute per frame.
/// </summary>
public sealed class SmsTemplateRow
{
    /// <summary>
    /// Only reached through From, which rejects null arguments.
    /// </summary>
    private SmsTemplateRow(LocalizationService localization, SmsTemplateDto dto)
    {
        Id = dto.Id;
        Code = dto.Code;
        Name = dto.Name;
        BodyFr = dto.BodyFr;
        BodyAr = dto.BodyAr;
        IsActive = dto.IsActive;
        IsSeeded = dto.IsSeeded;
        SegmentsFrText = SmsText.FormatSegments(localization, dto.SegmentCountFr);
        SegmentsArText = SmsText.FormatSegments(localization, dto.SegmentCountAr);
        // State text is resolved once here; a template whose IsActive changes needs a new row to
        // show the new word.
        StateText = localization.GetString(dto.IsActive ? "Sms_Template_Active" : "Sms_Template_Inactive");
        // Each language is checked separately against the cap: French 2 with Arabic 4 flags the
        // row, while exactly 3 in both does not.
        ExceedsLimit = dto.SegmentCountFr > 3
            || dto.SegmentCountAr > 3;
    }

    public int Id { get; }

    public string Code { get; }

    public string Name { get; }

    public string BodyFr { get; }

    public string BodyAr { get; }

    public bool IsActive { get; }

    public bool IsSeeded { get; }

    public string SegmentsFrText { get; }

    public string SegmentsArText { get; }

    public string StateText { get; }

    /// <summary>True when either language body exceeds the 3-segment cap.</summary>
    public bool ExceedsLimit { get; }

    /// <summary>Projects one template into its display form.</summary>
    public static SmsTemplateRow From(LocalizationService localization, SmsTemplateDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new SmsTemplateRow(localization, dto);
    }
}
