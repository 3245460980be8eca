/*
 * Turns appointment dates, times, statuses and optional fields into display text for list rows.
 * Dates and times use fixed invariant patterns whatever the language. The time-range wording,
 * status labels and empty-value placeholder come from the localization service's resources.
 */
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Appointments;

internal static class AppointmentTextFormatter
{
    private const string NoValueKey = "Common_NoValue";
    private const string TimeRangeKey = "Appointments_TimeRange";

    private const string DateFormat = "dd/MM/yyyy";
    /// <summary>
    /// The escaped colon stays literal, so a time of 14:05 always prints as "14:05".
    /// </summary>
    private const string TimeFormat = @"HH\:mm";

    internal static string FormatDate(DateOnly date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);
    internal static string FormatDate(DateTime localValue) => localValue.ToString(DateFormat, CultureInfo.InvariantCulture);

    internal static string FormatTime(DateTime localValue) => localValue.ToString(TimeFormat, CultureInfo.InvariantCulture);
    internal static string FormatTime(TimeOnly time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);

    internal static string FormatTimeRange(LocalizationService localization, DateTime startAt, DateTime endAt) =>
        localization.GetFormattedString(TimeRangeKey, FormatTime(startAt), FormatTime(endAt));

    /// <summary>
    /// An enum member named X is looked up under the key "AppointmentStatus_X". A missing resource
    /// shows the key itself.
    /// </summary>
    internal static string FormatStatus(LocalizationService localization, AppointmentStatus status) =>
        localization.GetEnumLabel($"AppointmentStatus_{status}");

    /// <summary>
    /// A null, empty or whitespace-only value shows the localized no-value text instead.
    /// </summary>
    internal static string FormatOptional(LocalizationService localization, string? value) =>
        string.IsNullOrWhiteSpace(value) ? localization.GetString(NoValueKey) : value;

    /// <summary>
    /// Trim removes the separating space when either part is empty, so "" and "Ana" give "Ana".
    /// </summary>
    internal static string FormatFullName(string lastName, string firstName) => $"{lastName} {firstName}".Trim();

    /// <summary>Ligne de liste d'un rendez-vous, textes dans la langue de l'interface.</summary>
    internal static AppointmentRow ToRow(LocalizationService localization, AppointmentListItemDto appointment) => new(
        appointment.Id,
        appointment.PatientId,
        FormatDate(appointment.StartAt),
        FormatTime(appointment.StartAt),
        FormatTimeRange(localization, appointment.StartAt, appointment.EndAt),
        appointment.PatientFullName,
        FormatOptional(localization, appointment.PatientPhone),
        appointment.PractitionerName,
        FormatOptional(localization, appointment.Reason),
        appointment.Status,
        FormatStatus(localization, appointment.Status),
        appointment.ReminderOptIn,
        appointment.PractitionerColorHex,
        appointment.TreatmentSessionId is not null);
}
