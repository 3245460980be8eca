/*
 * Turns a notification DTO into a read-only display row. The factory checks both arguments and
 * then calls the private constructor. The constructor copies the identifiers and status, and works
 * out the localized category text, the date texts and the text flow directions once. The
 * read/snoozed flags are read from the stored status.
 */
using System;
using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// Présentation d'une notification : le <see cref="NotificationDto"/> de
/// l'API agrémenté des libellés finaux (AGENTS.md règle 7 — aucun code en vue).
/// </summary>
public sealed class NotificationRow
{
    private NotificationRow(LocalizationService localization, NotificationDto dto)
    {
        Id = dto.Id;
        ReminderId = dto.ReminderId;
        Category = dto.Category;
        Status = dto.Status;
        IsPersistent = dto.IsPersistent;
        LinkedEntityType = dto.LinkedEntityType;
        LinkedEntityId = dto.LinkedEntityId;

        Title = dto.Title;
        // A null message becomes an empty string. HasMessage tests the raw DTO value, so a message
        // made only of spaces keeps its text but still gives HasMessage false.
        Message = dto.Message ?? string.Empty;
        TitleFlowDirection = ReminderText.ResolveFlowDirection(dto.Title);
        MessageFlowDirection = ReminderText.ResolveFlowDirection(dto.Message);
        HasMessage = !string.IsNullOrWhiteSpace(dto.Message);
        CategoryText = ReminderText.FormatCategory(localization, dto.Category);
        CreatedAtText = ReminderText.FormatCreatedAt(dto.CreatedAtUtc);
        SnoozedUntilText = ReminderText.FormatSnoozedUntil(localization, dto.SnoozedUntil);
    }

    public int Id { get; }

    public int? ReminderId { get; }

    public ReminderCategory Category { get; }

    public NotificationStatus Status { get; }

    public bool IsPersistent { get; }

    public string? LinkedEntityType { get; }

    public int? LinkedEntityId { get; }

    public string Title { get; }

    /// <summary>Message principal — vide pour une notification persistante.</summary>
    public string Message { get; }

    public FlowDirection TitleFlowDirection { get; }

    public FlowDirection MessageFlowDirection { get; }

    public bool HasMessage { get; }

    public string CategoryText { get; }

    public string CreatedAtText { get; }

    public string SnoozedUntilText { get; }

    /// <summary>
    /// Status is fixed when the row is built, so this flag and IsSnoozed never change for one
    /// instance. To show a new status, build a new row.
    /// </summary>
    public bool IsUnread => Status == NotificationStatus.Unread;

    public bool IsSnoozed => Status == NotificationStatus.Snoozed;

    /// <summary>Notification liée à un dossier consultable par le cabinet.</summary>
    public bool CanOpen => LinkedEntityType is not null;

    /// <summary>
    /// The argument checks run before the constructor, which uses both arguments without checking
    /// them.
    /// </summary>
    public static NotificationRow From(LocalizationService localization, NotificationDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new NotificationRow(localization, dto);
    }
}
