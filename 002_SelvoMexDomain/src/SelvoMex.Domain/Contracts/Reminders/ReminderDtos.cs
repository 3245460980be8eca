/*
 * Records for reminder rows returned to callers and for the filter used to query reminders.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record ReminderRowDto(
    int Id,
    ReminderCategory Category,
    string Title,
    DateOnly DueDate,
    int LeadDays,
    string? LinkedEntityType,
    int? LinkedEntityId,
    bool IsDone,
    ReminderState State,
    int DaysUntilDue);

/// <summary>
/// Every criterion defaults to unset, and done reminders are left out unless IncludeDone is true.
/// </summary>
public sealed record ReminderFilter(
    ReminderCategory? Category = null,
    string? Search = null,
    DateOnly? DueDate = null,
    bool IncludeDone = false);
