namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// The G50's TVA mechanics (TAO-012-R2, M03.EP03): collected output VAT, the declared deductible input VAT,
/// the precompte TVA granted by a payer, and the balance.
///
/// Collected VAT is not stored: it is derived from the quotes raised in the period, each at its own rate, so a
/// declaration can never drift from the quotes it summarises. Amounts round half away from zero.
/// </summary>
public static class G50Calculator
{
    /// <summary>
    /// The collected output VAT of quotes grouped by their snapshotted rate. A zero-rate band contributes
    /// nothing and needs no special case.
    /// </summary>
    public static long CollectedVatCts(IEnumerable<(long AmountCts, double RatePercent)> bands, VatBasisMode mode)
    {
        ArgumentNullException.ThrowIfNull(bands);

        var collected = 0L;
        foreach (var (amountCts, ratePercent) in bands)
        {
            // A zero or negative rate adds nothing, whatever the amount.
            if (ratePercent <= 0)
                continue;

            // The rate arrives as a double and is converted so that the arithmetic runs in
            // decimal.
            var rate = (decimal)ratePercent;
            // Included: 11900 cents at 19% gives 11900 × 19 / 119 = 1900. Excluded: 10000 cents at
            // 19% gives 1900.
            var divisor = mode is VatBasisMode.IncludedInAmount ? 100m + rate : 100m;
            // Each band is rounded on its own before summing, so the total can differ by a cent
            // from rounding the sum once.
            collected += (long)Math.Round(amountCts * rate / divisor, MidpointRounding.AwayFromZero);
        }

        return collected;
    }

    /// <summary>
    /// The balance for one declaration: output VAT less declared deductible input VAT less precompte,
    /// split into what falls due and what carries forward as a credit. Never both.
    /// </summary>
    public static (long NetCts, long CarryForwardCts) Net(long collectedCts, long deductibleCts, long precompteCts)
    {
        var balance = collectedCts - deductibleCts - precompteCts;
        // For example, collected 1000, deductible 1500 and precompte 0 give (0, 500).
        return balance >= 0 ? (balance, 0) : (0, -balance);
    }
}
