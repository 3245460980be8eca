namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Eligibility and identity rules of the fiscal period (TAO-012-R2, M02.EP02.US03). Pure computations with
/// no persistence and no clock: the caller supplies "today" and the eligibility flags.
/// </summary>
public static class FiscalPeriodRules
{
    /// <summary>
    /// The close gate. Fiscal periods run one per calendar month, so closing a later month while an earlier
    /// one is still open would leave that earlier month behind. A month therefore closes only once it has
    /// elapsed and the month before it is locked - or when it is the month the chart was installed in,
    /// which has no earlier period to wait for.
    /// </summary>
    public static bool CanClose(
        int year,
        int month,
        DateOnly today,
        bool previousMonthLocked,
        bool isInstallationMonth) =>
        IsElapsed(year, month, today) && (previousMonthLocked || isInstallationMonth);

    /// <summary>A month is closable only once it has lapsed: the current month can still receive entries.</summary>
    public static bool IsElapsed(int year, int month, DateOnly today) =>
        (year * 12) + month < (today.Year * 12) + today.Month;

    /// <summary>The month preceding the given one, wrapping over the year boundary.</summary>
    public static (int Year, int Month) Previous(int year, int month) =>
        month == 1 ? (year - 1, 12) : (year, month - 1);

    /// <summary>The first and last day of a period's month - the reporting window of every declaration figure under it.</summary>
    public static (DateOnly From, DateOnly To) Bounds(int year, int month)
    {
        // Throws ArgumentOutOfRangeException for a month outside 1-12.
        var from = new DateOnly(year, month, day: 1);
        // The day before the next month's first day, which covers 28, 29, 30 and 31-day months,
        // leap February included.
        return (from, from.AddMonths(1).AddDays(-1));
    }
}
