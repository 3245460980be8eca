using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// Immutable view-data for one reminder row.
///
/// It captures both the raw values, such as the linked entity, and the
/// display text that the XAML can bind directly without localization or
/// date-format logic in the view.
/// </summary>
public sealed class ReminderRow
{
    /// <summary>
    /// Every text property is computed once here and has no setter. After a UI language change,
    /// rows must be rebuilt from their DTOs to show the new language.
    /// </summary>
    private ReminderRow(LocalizationService localization, ReminderRowDto dto)
    {
        Id = dto.Id;
        Category = dto.Category;
        DueDate = dto.DueDate;
        LeadDays = dto.LeadDays;
        LinkedEntityType = dto.LinkedEntityType;
        LinkedEntityId = dto.LinkedEntityId;
        IsDone = dto.IsDone;
        State = dto.State;
        DaysUntilDue = dto.DaysUntilDue;
        Title = dto.Title;
        // The direction comes from the title's own characters rather than the UI language, so a
        // right-to-left title lines up correctly in a left-to-right UI.
        TitleFlowDirection = ReminderText.ResolveFlowDirection(dto.Title);
        CategoryText = ReminderText.FormatCategory(localization, dto.Category);
        DueDateText = ReminderText.FormatDate(dto.DueDate);
        LeadDaysText = ReminderText.FormatLeadDays(localization, dto.LeadDays);
        // The state text needs both the state and the signed day count, because DueSoon reads
        // differently at zero or below.
        StateText = ReminderText.FormatState(localization, dto.State, dto.DaysUntilDue);
    }

    /// <summary>Reminder id.</summary>
    public int Id { get; }

    /// <summary>Reminder category.</summary>
    public ReminderCategory Category { get; }

    /// <summary>Raw due date.</summary>
    public DateOnly DueDate { get; }

    /// <summary>Raw lead-day value.</summary>
    public int LeadDays { get; }

    /// <summary>Linked entity kind.</summary>
    public string? LinkedEntityType { get; }

    /// <summary>Linked entity id.</summary>
    public int? LinkedEntityId { get; }

    /// <summary>Whether the reminder is marked done.</summary>
    public bool IsDone { get; }

    /// <summary>Server-computed reminder state.</summary>
    public ReminderState State { get; }

    /// <summary>Signed day count between due date and today.</summary>
    public int DaysUntilDue { get; }

    /// <summary>Displayed reminder title.</summary>
    public string Title { get; }

    /// <summary>Automatic flow direction for the title.</summary>
    public FlowDirection TitleFlowDirection { get; }

    /// <summary>Localized category text.</summary>
    public string CategoryText { get; }

    /// <summary>Formatted due date.</summary>
    public string DueDateText { get; }

    /// <summary>Formatted lead-day value.</summary>
    public string LeadDaysText { get; }

    /// <summary>Localized state text.</summary>
    public string StateText { get; }

    /// <summary>Whether the reminder has a linked entity.</summary>
    public bool IsLinked => LinkedEntityType is not null;

    /// <summary>
    /// Converts a contract DTO into one bindable page row; formatting delegates to <see cref="ReminderText"/>.
    /// </summary>
    public static ReminderRow From(LocalizationService localization, ReminderRowDto dto)
    {
        // From is the only way to build a row, so these checks run before the constructor uses
        // either argument.
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);

        return new ReminderRow(localization, dto);
    }
}
