using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Evaluates the regulatory fiscal calendar (TAO-012-R2, M05.EP06).
/// </summary>
public static class FiscalCalendarRules
{
    /// <summary>
    /// True when a deadline bound to <paramref name="applicableRegime"/> applies to <paramref name="regime"/>.
    /// <c>null</c> marks a regime-independent deadline, valid for every regime.
    /// </summary>
    public static bool AppliesTo(TaxRegime? applicableRegime, TaxRegime regime) =>
        !applicableRegime.HasValue || applicableRegime.Value == regime;

    /// <summary>
    /// The due dates of a periodicity, in chronological order, for one fiscal year.
    /// </summary>
    /// <param name="periodicity">Monthly, quarterly, annual, or non-recurring (no occurrences).</param>
    /// <param name="day">The day of the month, 1-31. For monthly and annual deadlines a day past the month end clamps to it.</param>
    /// <param name="month">The due month of an annual deadline, 1-12; January when absent. Ignored otherwise.</param>
    /// <param name="year">The fiscal year whose periods the deadlines close.</param>
    public static IReadOnlyList<DateOnly> Occurrences(
        DeadlinePeriodicity periodicity,
        int day,
        int? month,
        int year) =>
        periodicity switch
        {
            DeadlinePeriodicity.Monthly => MonthlyOccurrences(day, year),
            DeadlinePeriodicity.Quarterly => QuarterlyOccurrences(day, year),
            DeadlinePeriodicity.Annual => [OnDay(year, month ?? 1, day)],
            _ => [],
        };

    /// <summary>
    /// Each quarterly deadline counts its day from the last day of one of these months.
    /// </summary>
    private static readonly int[] QuarterEndMonths = [3, 6, 9, 12];

    private static IReadOnlyList<DateOnly> MonthlyOccurrences(int day, int year)
    {
        // Each month's deadline falls in the following month, so December's lands in January of the next year.
        var occurrences = new List<DateOnly>(capacity: 12);
        for (var month = 1; month <= 12; month++)
        {
            // Starting from day 1 avoids AddMonths clamping the day. December rolls into January
            // of year + 1.
            var monthStart = new DateOnly(year, month, 1).AddMonths(1);
            // A day past the month's end clamps to the end: 31 in February gives 28, or 29 in a
            // leap year.
            occurrences.Add(OnDay(monthStart.Year, monthStart.Month, day));
        }

        return occurrences;
    }

    private static IReadOnlyList<DateOnly> QuarterlyOccurrences(int day, int year)
    {
        var occurrences = new List<DateOnly>(QuarterEndMonths.Length);
        foreach (var quarterEnd in QuarterEndMonths)
        {
            // For example, quarterEnd 12 of 2024 gives 2025-01-01, then 2024-12-31, and a day of
            // 20 gives 2025-01-20. The quarterly day is added as an offset and not clamped, so it
            // can run past the following month's end.
            var quarterStart = new DateOnly(year, quarterEnd, 1).AddMonths(1);
            var lastDayOfQuarter = quarterStart.AddDays(-1);
            occurrences.Add(lastDayOfQuarter.AddDays(day));
        }

        return occurrences;
    }

    private static DateOnly OnDay(int year, int month, int day)
    {
        // Throws for a month outside 1-12. A day of 0 or below clamps to 1.
        var daysInMonth = DateTime.DaysInMonth(year, month);
        return new DateOnly(year, month, Math.Clamp(day, 1, daysInMonth));
    }
}
