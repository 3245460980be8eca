namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Computes the annual dotations of the linear amortization plan TAO-009-R5 explicitly leaves to
/// "a table or a calculation method" (steps 5-8, paragraph 6.1): acquisition value over duration in years,
/// spread over the months of ownership then 360 days per year.
/// Pure calculation - no persistence.
/// </summary>
public static class AmortizationSchedule
{
    /// <summary>
    /// A duration below this would leave no held months. AnnualDotation and NetBookValue divide by
    /// the duration, so a zero duration throws DivideByZeroException.
    /// </summary>
    public const int MinDurationYears = 1;

    public const int MaxDurationYears = 50;

    /// <summary>A duration is in years, between 1 and 50 (step 3).</summary>
    public static bool IsValidDuration(int durationYears) =>
        durationYears >= MinDurationYears && durationYears <= MaxDurationYears;

    /// <summary>The year's dotation for an asset held the whole fiscal year.</summary>
    public static decimal AnnualDotation(decimal acquisitionValue, int durationYears) =>
        decimal.Round(acquisitionValue / durationYears, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The dotation owed for one fiscal year, proportional to the months actually held: acquisition value
    /// over duration, per month held, then 360 days per year. A held month is any month of the year the
    /// asset is owned, the purchase month and the disposal month included.
    /// </summary>
    public static decimal DotationForYear(
        decimal acquisitionValue,
        int durationYears,
        DateOnly acquisitionDate,
        DateOnly? disposalDate,
        int year)
    {
        // Counts the months of this fiscal year that fall inside both the plan's window and the
        // period before disposal. The purchase month and the disposal month are both included.
        var heldMonths = HeldMonths(acquisitionDate, durationYears, disposalDate, year);
        if (heldMonths == 0)
            return 0m;

        // The plan's last year takes whatever is left rather than a prorated share, so the earlier
        // years' rounding evens out. For example, 1000 over 3 full years gives 333.33, then
        // 333.33, then 333.34.
        if (IsFinalYear(acquisitionDate, durationYears, disposalDate, year))
            return Math.Max(0m, acquisitionValue - AccumulatedBefore(
                acquisitionValue, durationYears, acquisitionDate, disposalDate, year));

        return decimal.Round(
            acquisitionValue / durationYears * heldMonths / 12,
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>Acquisition value less the dotations up to and including the year. Never below zero.</summary>
    public static decimal NetBookValue(
        decimal acquisitionValue,
        int durationYears,
        DateOnly acquisitionDate,
        DateOnly? disposalDate,
        int year) =>
        Math.Max(0m, acquisitionValue - AccumulatedBefore(
            acquisitionValue, durationYears, acquisitionDate, disposalDate, year + 1));

    /// <summary>Dotations released by the year preceding <paramref name="year"/>.</summary>
    private static decimal AccumulatedBefore(
        decimal acquisitionValue,
        int durationYears,
        DateOnly acquisitionDate,
        DateOnly? disposalDate,
        int year)
    {
        var accumulated = 0m;
        // Left unrounded so that each year rounds only once, after proration, exactly as
        // DotationForYear's non-final branch does. Otherwise the two would drift apart by cents.
        var annual = acquisitionValue / durationYears;
        // Years before the acquisition year hold no months and are never visited.
        for (var prior = acquisitionDate.Year; prior < year; prior++)
        {
            var heldMonths = HeldMonths(acquisitionDate, durationYears, disposalDate, prior);
            if (heldMonths == 0)
                continue;

            // Repeats DotationForYear's remainder rule, so NetBookValue reaches exactly zero at
            // the end of the plan.
            accumulated += IsFinalYear(acquisitionDate, durationYears, disposalDate, prior)
                ? Math.Max(0m, acquisitionValue - accumulated)
                : decimal.Round(annual * heldMonths / 12, 2, MidpointRounding.AwayFromZero);
        }

        return accumulated;
    }

    private static int HeldMonths(DateOnly acquisitionDate, int durationYears, DateOnly? disposalDate, int year)
    {
        // The window spans duration × 12 months counted from the purchase month. For example,
        // bought March 2024 for one year: 10 months in 2024 and 2 months (January, February) in
        // 2025.
        var first = MonthIndex(acquisitionDate);
        var last = first + (durationYears * 12) - 1;
        if (disposalDate is { } disposal)
            last = Math.Min(last, MonthIndex(disposal));

        // Uses the same scale as MonthIndex, so January is year × 12 + 1 and December is year × 12
        // + 12.
        var fiscalFirst = (year * 12) + 1;
        var fiscalLast = (year * 12) + 12;
        var start = Math.Max(first, fiscalFirst);
        var end = Math.Min(last, fiscalLast);
        return Math.Max(0, end - start + 1);
    }

    private static bool IsFinalYear(
        DateOnly acquisitionDate,
        int durationYears,
        DateOnly? disposalDate,
        int year)
    {
        // When the asset is disposed of before the plan's last month, no year takes the remainder.
        // The disposal year stays prorated.
        var last = MonthIndex(acquisitionDate) + (durationYears * 12) - 1;
        if (disposalDate is { } disposal && MonthIndex(disposal) < last)
            return false;

        return YearOf(last) == year;
    }

    /// <summary>
    /// December 2024 maps to 24300 and January 2025 to 24301, so months compare as plain integers
    /// across years.
    /// </summary>
    private static int MonthIndex(DateOnly date) => (date.Year * 12) + date.Month;

    /// <summary>
    /// Subtracts 1 first so that December (year × 12 + 12) maps back to its own year rather than
    /// the next.
    /// </summary>
    private static int YearOf(int monthIndex) => (monthIndex - 1) / 12;
}
