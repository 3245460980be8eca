using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>
/// Immutable, presentation-ready view of one row in the outbox table.
/// Built once per (re)load so the DataTemplate has nothing to compute per
/// frame and no <c>IValueConverter</c> shuttles state at render time. Holds
/// the localized strings the row needs (status word, segment word, "free
/// send" / "—" fallbacks, formatted timestamp).
/// </summary>
public sealed class SmsRow
{
    /// <summary>
    /// Only reached through From, which rejects null arguments, so no checks are repeated here.
    /// </summary>
    private SmsRow(LocalizationService localization, SmsMessageRowDto dto)
    {
        Id = dto.Id;
        PatientId = dto.PatientId;
        Status = dto.Status;
        RetryCount = dto.RetryCount;
        CreatedAtUtc = dto.CreatedAtUtc;
        LinkedEntityType = dto.LinkedEntityType;
        LinkedEntityId = dto.LinkedEntityId;
        Body = dto.Body;
        // Direction comes from the body text itself, not from the current UI culture.
        BodyFlowDirection = SmsText.ResolveFlowDirection(dto.Body);
        // Missing names fall back to the localized dash rather than an empty cell.
        PatientName = SmsText.OrDash(localization, dto.PatientName);
        // A free send is recognized only by a null PatientId.
        IsFreeSend = !dto.PatientId.HasValue;
        PhoneText = SmsText.FormatPhone(dto.PhoneNumber);
        TemplateName = SmsText.OrDash(localization, dto.TemplateName);
        StatusText = SmsText.FormatStatus(localization, dto.Status);
        TimestampText = SmsText.FormatTimestamp(dto.CreatedAtUtc);
        SegmentsText = SmsText.FormatSegments(localization, dto.SegmentCount);
        FailureReason = dto.FailureReason;
        // Whitespace-only reasons count as none, so the failure line stays hidden while
        // FailureReason still keeps the raw text.
        HasFailureReason = !string.IsNullOrWhiteSpace(dto.FailureReason);
        // Retry depends on status alone: Queued, Sent and Cancelled rows never enable it, and
        // RetryCount plays no part.
        CanRetry = dto.Status == SmsStatus.Failed;
    }

    public int Id { get; }

    public int? PatientId { get; }

    public SmsStatus Status { get; }

    public int RetryCount { get; }

    public DateTime CreatedAtUtc { get; }

    public string? LinkedEntityType { get; }

    public int? LinkedEntityId { get; }

    public string Body { get; }

    /// <summary>
    /// Reading direction expected for the message body, so a French body sits
    /// left-to-right and an Arabic one right-to-left regardless of the
    /// surrounding UI culture. The body always goes through this property —
    /// never through shared body/title resource styles — so it cannot inherit
    /// a culture-driven flow direction.
    /// </summary>
    public FlowDirection BodyFlowDirection { get; }

    public string PatientName { get; }

    /// <summary>True when no patient is attached to the message.</summary>
    public bool IsFreeSend { get; }

    public string PhoneText { get; }

    public string TemplateName { get; }

    public string StatusText { get; }

    public string TimestampText { get; }

    public string SegmentsText { get; }

    public string? FailureReason { get; }

    public bool HasFailureReason { get; }

    /// <summary>True only for rows whose last attempt failed; gates the Retry button.</summary>
    public bool CanRetry { get; }

    /// <summary>Projects one outbox row into its display form.</summary>
    public static SmsRow From(LocalizationService localization, SmsMessageRowDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new SmsRow(localization, dto);
    }
}
