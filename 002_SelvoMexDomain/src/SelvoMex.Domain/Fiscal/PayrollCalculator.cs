using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// The deterministic payroll calculation. Integer minor-unit arithmetic
/// with decimal rates and no persistence, so every host produces the
/// same figure. The progressive bracket <i>schedule</i> is data and is
/// passed in.
/// </summary>
//
// Rounding: monetary results round to the nearest DZD cent
// (AwayFromZero). Rates accept decimal percentages ("7.50" → 7.5 %).
public static class PayrollCalculator
{
    /// <summary>
    /// Assemble a payslip from a gross, the CNAS rates and the IRG that
    /// was actually collected.
    /// </summary>
    public static PayslipAmounts Compose(
        long postSalaryCts,
        long allowancesCts,
        decimal cnasEmployeeRatePercent,
        decimal cnasEmployerRatePercent,
        long irgWithheldCts)
    {
        var gross = postSalaryCts + allowancesCts;
        // Allowances count toward gross and the IRG base but never toward the CNAS base.
        var cnasBase = postSalaryCts;
        var cnasEmployee = CnasEmployeeCts(postSalaryCts, cnasEmployeeRatePercent);
        var cnasEmployer = Percent(cnasBase, cnasEmployerRatePercent);
        var irgBase = IrgBaseCts(postSalaryCts, allowancesCts, cnasEmployeeRatePercent);
        // Net subtracts the IRG passed in as withheld, not the fallback figure.
        var net = gross - cnasEmployee - irgWithheldCts;

        return new PayslipAmounts(
            gross, cnasBase, cnasEmployee, cnasEmployer, irgBase, irgWithheldCts, net);
    }

    /// <summary>
    /// The fallback IRG: the monthly base × 12 filled into the <b>scale
    /// by brackets</b>, the result ÷ 12, then the <b>abattement</b> — a
    /// percentage of the computed monthly IRG, clamped to its minimum
    /// and maximum — subtracted. A base at or below the exemption
    /// threshold owes nothing.
    /// </summary>
    /// <remarks>
    /// A degenerate empty scale computes 0 rather than faulting.
    /// </remarks>
    public static long FallbackIrgCts(
        long irgBaseCts,
        IReadOnlyList<IrgBracketBound> brackets,
        decimal abatementRatePercent,
        long abatementMinCts,
        long abatementMaxCts,
        long exemptionThresholdCts)
    {
        ArgumentNullException.ThrowIfNull(brackets);

        // The threshold is inclusive: a base exactly equal to it owes nothing.
        if (irgBaseCts <= exemptionThresholdCts)
        {
            return 0;
        }

        var annualBase = irgBaseCts * 12;
        var annualTax = ProgressiveTaxCts(annualBase, brackets);
        // Annual tax is divided and rounded once, in decimal, to avoid integer truncation;
        // 1,000,006 / 12 = 83,333.83, which becomes 83,334.
        var monthlyTax = (long)Math.Round(
            (decimal)annualTax / 12, MidpointRounding.AwayFromZero);
        // Math.Clamp throws if abatementMinCts exceeds abatementMaxCts.
        var abatement = Math.Clamp(
            Percent(monthlyTax, abatementRatePercent),
            abatementMinCts,
            abatementMaxCts);
        // An abatement larger than the tax yields 0, never a negative IRG.
        return Math.Max(0, monthlyTax - abatement);
    }

    private static long ProgressiveTaxCts(
        long annualBaseCts, IReadOnlyList<IrgBracketBound> brackets)
    {
        long tax = 0;
        foreach (var bracket in brackets)
        {
            // Bands exclude their lower bound, so a base equal to it adds nothing.
            if (annualBaseCts <= bracket.LowerBoundCts)
            {
                continue;
            }
            var upper = bracket.UpperBoundCts ?? annualBaseCts;
            // Each band is computed on its own and rounded separately, so list order does not
            // change the sum.
            var taxable = Math.Min(annualBaseCts, upper) - bracket.LowerBoundCts;
            if (taxable > 0)
            {
                tax += Percent(taxable, (decimal)bracket.RatePercent);
            }
        }
        return tax;
    }

    /// <summary>CNAS employee retention on the cotisable base.</summary>
    public static long CnasEmployeeCts(long postSalaryCts, decimal cnasEmployeeRatePercent)
        => Percent(postSalaryCts, cnasEmployeeRatePercent);

    /// <summary>
    /// The fiscal base the IRG scale applies to: gross − CNAS employee
    /// (<b>DC-S4 §3.3</b>).
    /// </summary>
    public static long IrgBaseCts(
        long postSalaryCts, long allowancesCts, decimal cnasEmployeeRatePercent)
        => postSalaryCts + allowancesCts
            - CnasEmployeeCts(postSalaryCts, cnasEmployeeRatePercent);

    /// <summary>
    /// Rounds to the nearest cent with halves away from zero: 150 × 1 % = 1.5 → 2, and −150 gives
    /// −2.
    /// </summary>
    private static long Percent(long amountCts, decimal ratePercent)
        => (long)Math.Round(
            amountCts * ratePercent / 100m, MidpointRounding.AwayFromZero);
}
