/*
 * Turns reminder values into display strings for the reminder view models. Dates and timestamps
 * use fixed day/month/year patterns in the invariant culture. Counts use the current culture's
 * digit grouping. Labels, states and errors are looked up by key in the localization service.
 * ReminderRow and ReminderCategoryChip call these methods when they build their text, and since
 * the class keeps no state, the calls can come in any order.
 */
using System.Globalization;
using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Reminders;

internal static class ReminderText
{
    private const string DateFormat = "dd/MM/yyyy";
    private const string DateTimeFormat = "dd/MM/yyyy HH:mm";
    /// <summary>
    /// Joined with the enum member name, Appointment gives the key "ReminderCategory_Appointment".
    /// </summary>
    private const string CategoryKeyPrefix = "ReminderCategory_";

    // due cal date (date only, no time)
    internal static string FormatDate(DateOnly value) =>
        value.ToString(DateFormat, CultureInfo.InvariantCulture);

    // UTC value — converted to local wall time for display
    internal static string FormatCreatedAt(DateTime createdAtUtc) =>
        createdAtUtc.ToLocalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture);

    // count with group separators in the current culture
    internal static string FormatCount(int value) =>
        value.ToString("N0", CultureInfo.CurrentCulture);

    // category label via ReminderCategory_* enum label keys
    internal static string FormatCategory(LocalizationService localization, ReminderCategory category)
    {
        ArgumentNullException.ThrowIfNull(localization);

        return localization.GetEnumLabel($"{CategoryKeyPrefix}{category}");
    }

    // server-computed bucket + signed days until due (negative when overdue)
    internal static string FormatState(LocalizationService localization, ReminderState state, int daysUntilDue)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // Case order matters here. The DueSoon arm guarded by daysUntilDue at or below zero must
        // come before plain DueSoon, so a reminder due today shows the due-today text and not a
        // count of 0. Overdue uses the absolute value, so -3 shows as 3. Any other state, Upcoming
        // included, falls to the last arm.
        return state switch
        {
            ReminderState.DueSoon when daysUntilDue <= 0 =>
                localization.GetString("Reminders_State_DueToday"),
            ReminderState.DueSoon => localization.GetFormattedString("Reminders_State_DueSoon", FormatCount(daysUntilDue)),
            ReminderState.Overdue => localization.GetFormattedString(
                "Reminders_State_Overdue", FormatCount(Math.Abs(daysUntilDue))),
            ReminderState.Done => localization.GetString("Reminders_State_Done"),
            _ => localization.GetString("Reminders_State_Upcoming")
        };
    }

    // lead days before due (inline N0 count)
    internal static string FormatLeadDays(LocalizationService localization, int leadDays)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // The count is grouped, so 1500 shows as 1,500 in an English culture.
        return localization.GetFormattedString("Reminders_LeadDays_Value", FormatCount(leadDays));
    }

    // Snoozed-until text; empty when nothing is snoozed
    internal static string FormatSnoozedUntil(LocalizationService localization, DateTime? snoozedUntilLocal)
    {
        ArgumentNullException.ThrowIfNull(localization);

        if (snoozedUntilLocal is not { } snoozedUntil)
        {
            return string.Empty;
        }

        // The snooze time is taken as already local and gets no ToLocalTime call, unlike
        // FormatCreatedAt.
        return localization.GetFormattedString(
            "Reminders_Notification_SnoozedUntil",
            snoozedUntil.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
    }

    // auto RTL/LTR for reminder title text
    internal static FlowDirection ResolveFlowDirection(string value) =>
        BidiText.ResolveFlowDirection(value);

    // Null-coalesce to the generic no-value label
    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // Whitespace-only text counts as missing, so a value of spaces shows the no-value label.
        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue") : value;
    }

    // ErrorCode → translated message
    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        // Only the exception's error code picks the message.
        return localization.GetErrorMessage(exception.ErrorCode);
    }
}
