namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Computes the CASNOS social contribution: a rate applied to a declared income, itself bounded by a
/// minimum base and a ceiling. The bounds and the rate are passed in rather than hard-coded, so a changed
/// bound is a metadata edit, not a rebuild.
/// </summary>
public static class CasnosCalculator
{
    /// <summary>The clamped base and the computed contribution, in cents. Pure calculation.</summary>
    public static (long BaseCts, long ContributionCts) Compute(
        long declaredIncomeCts,
        long minBaseCts,
        long maxBaseCts,
        decimal ratePercent)
    {
        // An income below the minimum base is raised to it, so a zero income still owes the
        // minimum contribution. Math.Clamp throws when minBaseCts exceeds maxBaseCts.
        var clampedBase = Math.Clamp(declaredIncomeCts, minBaseCts, maxBaseCts);
        // For example, a 100000-cent base at 15% gives 15000 cents.
        var contribution = (long)Math.Round(
            clampedBase * ratePercent / 100m,
            MidpointRounding.AwayFromZero);
        return (clampedBase, contribution);
    }
}
