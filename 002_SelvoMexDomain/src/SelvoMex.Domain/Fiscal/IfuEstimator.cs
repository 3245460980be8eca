namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Computes the turnover-based IFU estimate of M03.EP04 Cas A: the annual turnover times the professional
/// rate, subject to a minimum amount. The rate and the minimum are parameters passed in by the caller.
/// </summary>
public static class IfuEstimator
{
    /// <summary>
    /// The amount due, in cents: turnover times rate, floored at the annual minimum. The minimum counts only
    /// when a physician declared taxable turnover - a zero-turnover fiscal year is a refusal, not a minimum
    /// IFU - so the caller passes the minimum as zero in that case and this function stays oblivious.
    /// </summary>
    /// <param name="annualTurnoverCts">The taxable turnover of the whole fiscal year.</param>
    /// <param name="ratePercent">The professional rate, a percentage between 0 and 100.</param>
    /// <param name="minimumCts">The annual minimum amount; zero when turnover is zero.</param>
    public static long Compute(long annualTurnoverCts, decimal ratePercent, long minimumCts)
    {
        // A negative turnover counts as zero. For example, 1000000 cents at 12% gives 120000
        // cents.
        var amount = (long)Math.Round(
            Math.Max(0L, annualTurnoverCts) * ratePercent / 100m,
            MidpointRounding.AwayFromZero);
        // When the minimum is zero, the computed amount stands as is.
        return Math.Max(amount, minimumCts);
    }

    /// <summary>
    /// The first two instalments, each the given percentage of the amount due, and the third, the rest.
    /// Pure calculation.
    /// </summary>
    public static (long FirstInstalmentCts, long SecondInstalmentCts, long ThirdInstalmentCts) Instalments(
        long amountDueCts,
        decimal firstPercent,
        decimal secondPercent)
    {
        var first = (long)Math.Round(amountDueCts * firstPercent / 100m, MidpointRounding.AwayFromZero);
        var second = (long)Math.Round(amountDueCts * secondPercent / 100m, MidpointRounding.AwayFromZero);
        // The third instalment takes the remainder, so the three always add up to amountDueCts.
        // For example, 1001 at 30% and 30% gives 300, 300 and 401.
        return (first, second, amountDueCts - first - second);
    }
}
