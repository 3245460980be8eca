/*
 * Pure reminder rules for due state, snooze time, role visibility and badge counting, with no
 * storage access. Callers pass today or now in, so each result depends only on the arguments.
 * ResolveRestrictedRoles writes role numbers as a comma-separated string, which IsVisibleTo later
 * parses against a user's role.
 */
using System;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Reminders
{
    public static class ReminderRules
    {
        public const int MaxTitleLength = 120;
        public const int MinLeadDays = 0;
        public const int MaxLeadDays = 365;

        // Done wins; otherwise compare due date against today.
        public static ReminderState ResolveState(DateOnly dueDate, int leadDays, bool isDone, DateOnly today)
        {
            if (isDone) return ReminderState.Done;
            if (dueDate < today) return ReminderState.Overdue;
            // More days left than the lead window means Upcoming; due in 5 days with leadDays 3
            // gives 5 > 3, Upcoming, while leadDays 7 gives DueSoon.
            if (dueDate.DayNumber - today.DayNumber > leadDays) return ReminderState.Upcoming;
            // Reaching here means between 0 and leadDays days remain, so a reminder due today is
            // DueSoon.
            return ReminderState.DueSoon;
        }

        // "Due" = inside the lead window, or already overdue.
        public static bool IsDue(DateOnly dueDate, int leadDays, DateOnly today)
            => dueDate.DayNumber - today.DayNumber <= leadDays;

        /// <summary>
        /// Negative once the due date has passed; due yesterday gives -1.
        /// </summary>
        public static int DaysUntilDue(DateOnly dueDate, DateOnly today)
            => dueDate.DayNumber - today.DayNumber;

        /// <summary>
        /// Both bounds are allowed: 0 and 365 are valid, while -1 and 366 are not.
        /// </summary>
        public static bool IsLeadDaysInvalid(int leadDays)
            => leadDays < MinLeadDays || leadDays > MaxLeadDays;

        /// <summary>
        /// Adds a fixed span to the caller's time, so the Kind of from carries over.
        /// </summary>
        public static DateTime ResolveSnoozeUntil(SnoozeDuration duration, DateTime from) => duration switch
        {
            SnoozeDuration.OneHour => from.AddHours(1),
            SnoozeDuration.FourHours => from.AddHours(4),
            SnoozeDuration.OneDay => from.AddDays(1),
            SnoozeDuration.OneWeek => from.AddDays(7),
            // OneDay is a safe fallback.
            _ => from.AddDays(1),
        };

        // Private reminders are visible to Admin + Accountant only.
        public static string? ResolveRestrictedRoles(ReminderCategory category)
            => category == ReminderCategory.Private
                ? $"{(int)UserRole.Admin},{(int)UserRole.Accountant}"
                : null;

        public static bool IsVisibleTo(string? restrictedToRoles, UserRole role)
        {
            // A null, empty or blank string means no restriction, so every role sees it.
            if (string.IsNullOrWhiteSpace(restrictedToRoles)) return true;
            foreach (var part in restrictedToRoles.Split(',', StringSplitOptions.TrimEntries))
            {
                // Empty or non-numeric entries are skipped, so "1,,x,3" matches only roles 1 and
                // 3.
                if (int.TryParse(part, System.Globalization.CultureInfo.InvariantCulture, out var r) && r == (int)role)
                    return true;
            }
            return false;
        }

        // A dismissed reminder stops counting until its snooze window elapses.
        public static bool CountsInBadge(NotificationStatus status, DateTime? snoozedUntil, DateTime now) => status switch
        {
            NotificationStatus.Unread => true,
            NotificationStatus.Dismissed => snoozedUntil is null || snoozedUntil <= now,
            _ => false,
        };
    }
}
