namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Progressive IRG schedule applied along a projected annual profit for physicians on the real regime
/// (M03.EP04). Amounts are in cents; rates in percent.
/// </summary>
public static class IrgEstimator
{
    /// <summary>
    /// Projects the annual profit from a year-to-date view: the recorded profit spread over the closed
    /// months, scaled to twelve. Without a closed month there is nothing to scale - the result is
    /// <c>null</c> and the caller keeps an open estimate rather than dividing by zero.
    /// </summary>
    public static long? ProjectAnnualProfitCts(long closedProfitCts, int closedMonths)
    {
        // Zero or negative closed months give null, not a division.
        if (closedMonths <= 0)
            return null;
        // With twelve or more closed months the recorded profit stands unscaled.
        if (closedMonths >= 12)
            return closedProfitCts;

        // Only the projected part is rounded, so the recorded profit is carried exactly. For
        // example, 600000 over 4 months gives 150000 a month, and adding 8 × 150000 yields
        // 1800000.
        var monthly = (decimal)closedProfitCts / closedMonths;
        return closedProfitCts + (long)Math.Round(
            monthly * (12 - closedMonths),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Applies the brackets in order; the profit portion inside each bracket is taxed at its
    /// rate. A profit not above a bracket's lower bound adds nothing from that bracket. A bracket set
    /// with one 0% bracket means an exempt profit.
    /// </summary>
    public static long Compute(long annualProfitCts, IReadOnlyList<IrgBracketBound> brackets)
    {
        ArgumentNullException.ThrowIfNull(brackets);
        // A zero or negative profit owes nothing, whatever the brackets.
        if (annualProfitCts <= 0)
            return 0;

        var withholding = 0L;
        foreach (var bracket in brackets)
        {
            // Each bracket is measured on its own bounds, so the result does not depend on the
            // list order.
            if (annualProfitCts <= bracket.LowerBoundCts)
                continue;

            // A null upper bound is the open top bracket, which takes all profit above its lower
            // bound.
            var top = bracket.UpperBoundCts ?? annualProfitCts;
            // For example, a profit of 500000 in a 240000-480000 bracket at 23% gives a portion of
            // 240000 and 55200 owed. Each bracket rounds separately.
            var portion = Math.Min(annualProfitCts, top) - bracket.LowerBoundCts;
            if (portion <= 0)
                continue;

            withholding += (long)Math.Round(
                portion * (decimal)bracket.RatePercent / 100m,
                MidpointRounding.AwayFromZero);
        }

        return withholding;
    }
}
