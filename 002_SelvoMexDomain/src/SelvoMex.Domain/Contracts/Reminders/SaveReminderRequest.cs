/*
 * Immutable reminder input; category, due date and lead days are all nullable.
 */
using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record SaveReminderRequest(
    string Title,
    ReminderCategory? Category,
    DateOnly? DueDate,
    int? LeadDays);
