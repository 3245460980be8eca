/*
 * Turns waiting-room dates, times, durations, counts, ranks and statuses into display strings
 * through stateless helpers; fixed formats use the invariant culture, while counts follow the
 * current culture and statuses come from localization.
 */
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.WaitingRoom;

/// <summary>
/// Formats waiting room values with a stable internal culture
/// while keeping localized enum labels user-facing.
/// </summary>
internal static class WaitingRoomTextFormatter
{
    private const string DateFormat = @"dd/MM/yyyy";
    private const string TimeFormat = @"HH\:mm";
    private const string DurationFormat = @"hh\:mm";

    /// <summary>
    /// 23:59, the largest span the hours-and-minutes duration format can show without dropping
    /// whole days.
    /// </summary>
    private static readonly TimeSpan MaxWaitingTime =
        TimeSpan.FromDays(1) - TimeSpan.FromMinutes(1);

    internal static string FormatDate(DateOnly date) =>
        date.ToString(DateFormat, CultureInfo.InvariantCulture);

    internal static string FormatTime(DateTime localValue) =>
        localValue.ToString(TimeFormat, CultureInfo.InvariantCulture);

    internal static string FormatOptionalTime(DateTime? localValue) =>
        localValue is { } value ? FormatTime(value) : string.Empty;

    internal static string FormatWaitingTime(TimeSpan elapsed)
    {
        // Clamp so negatives show 00:00 and 25h30m shows 23:59 rather than wrapping to 01:30.
        var displayValue =
            elapsed < TimeSpan.Zero ? TimeSpan.Zero :
            elapsed > MaxWaitingTime ? MaxWaitingTime :
            elapsed;

        return displayValue.ToString(DurationFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lookup key is the enum member name prefixed with WaitingStatus_.
    /// </summary>
    internal static string FormatStatus(
        LocalizationService localization,
        WaitingStatus status) =>
        localization.GetEnumLabel($"WaitingStatus_{status}");

    /// <summary>
    /// N0 gives locale group separators and no decimals.
    /// </summary>
    internal static string FormatCount(int value) =>
        value.ToString("N0", CultureInfo.CurrentCulture);

    internal static string FormatRank(int position) =>
        position.ToString(CultureInfo.InvariantCulture);
}
