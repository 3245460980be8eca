/*
 * Records that carry SMS data: one row per message, a journal filter whose members all default to
 * null, a journal of rows with counts by status, and a request to queue a message.
 */
using System;
using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Sms;

public sealed record SmsMessageRowDto(
    int Id,
    int? PatientId,
    string PatientName,
    string PhoneNumber,
    string TemplateCode,
    string TemplateName,
    string Body,
    SmsStatus Status,
    string FailureReason,
    int RetryCount,
    int SegmentCount,
    DateTime CreatedAtUtc,
    DateTime? SentAtUtc,
    string LinkedEntityType,
    int? LinkedEntityId);


// ── Filter ─────────────────────────────────────────────────────────────────
public sealed record SmsJournalFilterDto(
    SmsStatus? Status = null,
    string Search = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null);

/// <summary>
/// Pairs the rows with four separate counts by status and a flag for whether the provider is
/// available.
/// </summary>
public sealed record SmsJournalDto(
    IReadOnlyList<SmsMessageRowDto> Rows,
    int QueuedCount,
    int SentCount,
    int FailedCount,
    int CancelledCount,
    bool IsProviderAvailable);
/// <summary>
/// PatientId and Language are nullable, so a request can leave either unset.
/// </summary>
public sealed record QueueSmsRequest(
    int? PatientId,
    string PhoneNumber,
    string TemplateCode,
    string Body,
    Language? Language);
