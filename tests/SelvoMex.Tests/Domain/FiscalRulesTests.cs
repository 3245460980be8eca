/*
 * Pins the domain's fiscal calculations with exact cent results. Covered are IRG band taxation and
 * annual projection, payslip composition and fallback withholding, CASNOS clamping, the IFU
 * estimate and its instalments, and regime comparison. Also covered are G50 VAT sums and net,
 * rubric display order, deadline calendars, monthly period closing, IRG scale coherence and CSV
 * import, and yearly amortization. Because attributes carry only constants, helpers rebuild the
 * scale, ISO dates, bounds, bands and date lists from literals. Amounts are long cents; rates and
 * fractional values arrive as double and are cast to decimal.
 */
using System.Globalization;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Fiscal;

namespace SelvoMex.Tests.Domain;

public class FiscalRulesTests
{
    // Annual IRG scale (0 / 23 / 27 / 30 / 33 / 35 %) in cents; a band covers amounts above its lower bound.
    private static readonly IrgBracketBound[] Scale =
    [
        new(0, 24_000_000, 0),
        new(24_000_000, 48_000_000, 23),
        new(48_000_000, 96_000_000, 27),
        new(96_000_000, 192_000_000, 30),
        new(192_000_000, 384_000_000, 33),
        new(384_000_000, null, 35),
    ];

    /// <summary>
    /// ParseExact with the invariant culture reads each row the same way whatever the current
    /// culture is.
    /// </summary>
    private static DateOnly Date(string iso) => DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces comma-joined ISO dates; an empty sequence gives "", which the unknown-periodicity
    /// row expects.
    /// </summary>
    private static string Dates(IEnumerable<DateOnly> dates) =>
        string.Join(",", dates.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

    // "from-to;from-" -> bounds, an empty "to" being the open band.
    private static List<(long FromCts, long? ToCts)> Bounds(string spec) =>
        spec.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split('-'))
            .Select(p => (long.Parse(p[0], CultureInfo.InvariantCulture),
                p[1].Length == 0 ? (long?)null : long.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToList();

    [Theory]
    [InlineData(-500L, 0L)]
    [InlineData(24_000_000L, 0L)]
    [InlineData(24_000_002L, 0L)]            // 0.46 cts rounds down
    [InlineData(24_000_003L, 1L)]            // 0.69 cts rounds up
    [InlineData(30_000_000L, 1_380_000L)]    // 60 000 DA x 23 %
    [InlineData(100_000_000L, 19_680_000L)]  // 55 200 + 129 600 + 12 000 DA
    [InlineData(500_000_000L, 151_240_000L)] // every band, top one open
    public void IrgEstimator_Compute_taxes_each_band_portion_at_its_rate(long profitCts, long expected)
    {
        // Trace for 100_000_000 cents: 24_000_000 x 23 % = 5_520_000, 48_000_000 x 27 % =
        // 12_960_000 and 4_000_000 x 30 % = 1_200_000, for 19_680_000 in all. A zero or negative
        // profit pays 0.
        Assert.Equal(expected, IrgEstimator.Compute(profitCts, Scale));
    }

    [Theory]
    [InlineData(300_000L, 3, 1_200_000L)]
    [InlineData(1_000L, 7, 1_714L)]   // 142.857 x 5 = 714.29
    [InlineData(5L, 8, 8L)]           // 0.625 x 4 = 2.5 -> 3 (half away from zero)
    [InlineData(123L, 12, 123L)]
    [InlineData(500L, 0, null)]
    [InlineData(500L, -1, null)]
    public void IrgEstimator_ProjectAnnualProfit_scales_closed_months_to_twelve(long profitCts, int months, long? expected)
    {
        // The profit is scaled by 12 / months and rounded half away from zero: 1_000 x 12 / 7 =
        // 1_714.29 gives 1_714. Zero or negative months yield null rather than a division.
        Assert.Equal(expected, IrgEstimator.ProjectAnnualProfitCts(profitCts, months));
    }

    // Gross = post + allowances; CNAS on the post salary only; IRG base = gross - CNAS employee; net = gross - CNAS - IRG.
    [Theory]
    [InlineData(5_000_000L, 1_000_000L, 9, 26, 500_000L, 6_000_000L, 5_000_000L, 450_000L, 1_300_000L, 5_550_000L, 5_050_000L)]
    [InlineData(3_333L, 0L, 9, 26, 0L, 3_333L, 3_333L, 300L, 867L, 3_033L, 3_033L)]
    [InlineData(50L, 0L, 9, 0, 0L, 50L, 50L, 5L, 0L, 45L, 45L)] // 4.5 -> 5
    public void PayrollCalculator_Compose_assembles_the_payslip(
        long post, long allowances, double employeeRate, double employerRate, long irg,
        long gross, long cnasBase, long cnasEmployee, long cnasEmployer, long irgBase, long net)
    {
        // Trace of the first row: gross 5_000_000 + 1_000_000 = 6_000_000; CNAS base is the post
        // salary alone, 5_000_000. The employee pays 9 % = 450_000 and the employer 26 % =
        // 1_300_000. The IRG base is 6_000_000 - 450_000 = 5_550_000, and net is 5_550_000 -
        // 500_000 = 5_050_000. The IRG amount passed in is returned unchanged.
        var slip = PayrollCalculator.Compose(post, allowances, (decimal)employeeRate, (decimal)employerRate, irg);

        Assert.Equal(new PayslipAmounts(gross, cnasBase, cnasEmployee, cnasEmployer, irgBase, irg, net), slip);
    }

    // Monthly base x 12 through the scale, / 12, minus 40 % abattement clamped to [1 000; 1 500] DA; exempt at or below threshold.
    [Theory]
    [InlineData(3_000_000L, 3_000_000L, false, 0L)]
    [InlineData(2_900_000L, 3_000_000L, false, 0L)]
    [InlineData(5_000_000L, 3_000_000L, false, 580_000L)] // 7 300 DA - 1 500 (max)
    [InlineData(3_200_000L, 3_000_000L, false, 165_600L)] // 2 760 DA - 1 104 (40 %)
    [InlineData(3_050_000L, 3_000_000L, false, 141_500L)] // 2 415 DA - 1 000 (min)
    [InlineData(2_050_000L, 0L, false, 0L)]               // 115 DA - 1 000 -> never negative
    [InlineData(5_000_000L, 0L, true, 0L)]                // empty scale
    public void PayrollCalculator_FallbackIrg_applies_scale_then_abattement(long baseCts, long threshold, bool emptyScale, long expected)
    {
        // An empty bracket list must give 0 withholding, not an error.
        IrgBracketBound[] brackets = emptyScale ? [] : Scale;

        // The abattement is 40 %, clamped between 100_000 and 150_000 cents. Trace for 3_200_000:
        // x 12 = 38_400_000, of which 14_400_000 falls at 23 % = 3_312_000. Divided by 12 that is
        // 276_000, minus 40 % = 110_400, which gives 165_600. A base at or below the threshold
        // pays nothing.
        Assert.Equal(expected, PayrollCalculator.FallbackIrgCts(baseCts, brackets, 40m, 100_000, 150_000, threshold));
    }

    [Theory]
    [InlineData(500_000L, 1_000_000L, 150_000L)]
    [InlineData(-1L, 1_000_000L, 150_000L)]
    [InlineData(5_000_000L, 5_000_000L, 750_000L)]
    [InlineData(20_000_000L, 10_000_000L, 1_500_000L)]
    [InlineData(1_000_030L, 1_000_030L, 150_005L)] // 150 004.5 -> away from zero
    public void CasnosCalculator_clamps_the_base_then_applies_the_rate(long declared, long expectedBase, long expectedContribution)
    {
        // The floor is 1_000_000 and the ceiling 10_000_000, at 15 %. 500_000 and -1 are raised to
        // the floor (150_000) and 20_000_000 is cut to the ceiling (1_500_000).
        Assert.Equal((expectedBase, expectedContribution), CasnosCalculator.Compute(declared, 1_000_000, 10_000_000, 15m));
    }

    [Theory]
    [InlineData(100_000_000L, 5, 1_000_000L, 5_000_000L)]
    [InlineData(10_000_000L, 5, 1_000_000L, 1_000_000L)]
    [InlineData(0L, 5, 0L, 0L)]
    [InlineData(-50_000L, 5, 0L, 0L)]
    [InlineData(50L, 5, 0L, 3L)] // 2.5 -> 3
    public void IfuEstimator_Compute_is_turnover_times_rate_floored_at_minimum(long turnover, double rate, long minimum, long expected)
    {
        // 100_000_000 x 5 % = 5_000_000. 10_000_000 x 5 % = 500_000 is raised to the 1_000_000
        // minimum. With a zero minimum, zero and negative turnover give 0.
        Assert.Equal(expected, IfuEstimator.Compute(turnover, (decimal)rate, minimum));
    }

    [Theory]
    [InlineData(1_000_000L, 30, 30, 300_000L, 300_000L, 400_000L)]
    [InlineData(1_001L, 33.33, 33.33, 334L, 334L, 333L)]
    [InlineData(5L, 50, 30, 3L, 2L, 0L)]
    public void IfuEstimator_Instalments_third_takes_the_rest(long due, double first, double second, long e1, long e2, long e3)
    {
        // The first two instalments are rounded percentages of the amount due, and the third is
        // whatever remains. For 1_001 at 33.33 %: 333.63 gives 334 twice, and the third is 1_001 -
        // 668 = 333. For 5 at 50 % and 30 %: 2.5 gives 3 and 1.5 gives 2, leaving 0.
        Assert.Equal((e1, e2, e3), IfuEstimator.Instalments(due, (decimal)first, (decimal)second));
    }

    [Theory]
    [InlineData(500L, 800L, 100L, 600L, 900L, -300L)]
    [InlineData(900L, 200L, 50L, 950L, 250L, 700L)]
    public void RegimeComparator_adds_casnos_to_each_regime_and_signs_the_difference(
        long ifu, long irg, long casnos, long ifuTotal, long realTotal, long difference)
    {
        // CASNOS is added to both sides: 500 + 100 = 600 and 800 + 100 = 900. The difference is
        // the first total minus the second, so -300 means the IFU total is lower.
        Assert.Equal(new RegimeComparison(ifu, irg, casnos, ifuTotal, realTotal, difference), RegimeComparator.Compare(ifu, irg, casnos));
    }

    // "amount@rate;..." bands.
    [Theory]
    [InlineData("100000@19", VatBasisMode.OnAmount, 19_000L)]
    [InlineData("119000@19", VatBasisMode.IncludedInAmount, 19_000L)]
    [InlineData("100000@19;100000@9;50000@0", VatBasisMode.OnAmount, 28_000L)]
    [InlineData("109000@9;119000@19", VatBasisMode.IncludedInAmount, 28_000L)]
    [InlineData("50@9", VatBasisMode.OnAmount, 5L)] // 4.5 -> 5
    [InlineData("1000@-5", VatBasisMode.OnAmount, 0L)]
    [InlineData("", VatBasisMode.OnAmount, 0L)]
    public void G50Calculator_CollectedVat_sums_each_rate_band(string spec, VatBasisMode mode, long expected)
    {
        // Each "amount@rate" band becomes an (amount in cents, rate) tuple.
        var bands = spec.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split('@'))
            .Select(p => (long.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)));

        // OnAmount applies the rate to the amount: 100_000 x 19 % = 19_000. IncludedInAmount
        // extracts the tax from a gross amount: 119_000 x 19 / 119 = 19_000. A negative rate
        // contributes 0.
        Assert.Equal(expected, G50Calculator.CollectedVatCts(bands, mode));
    }

    [Theory]
    [InlineData(30_000L, 10_000L, 5_000L, 15_000L, 0L)]
    [InlineData(10_000L, 15_000L, 0L, 0L, 5_000L)]
    [InlineData(10_000L, 6_000L, 4_000L, 0L, 0L)]
    public void G50Calculator_Net_is_either_due_or_carried_forward(long collected, long deductible, long precompte, long net, long carry)
    {
        // Collected minus deductible minus precompte gives the net. A positive net is due with no
        // carry; a shortfall is carried forward as a positive amount, as in 10_000 - 15_000 giving
        // 5_000. Exactly zero gives (0, 0).
        Assert.Equal((net, carry), G50Calculator.Net(collected, deductible, precompte));
    }

    [Fact]
    public void G50Rubrics_DisplayOrder_follows_the_form_with_unknown_codes_last()
    {
        string?[] expected =
        [
            G50Rubrics.Turnover, G50Rubrics.VatCollected, G50Rubrics.VatDeductible, G50Rubrics.VatPrecompte,
            G50Rubrics.VatNet, G50Rubrics.VatCarryForward, G50Rubrics.GrossSalaries, G50Rubrics.IrgWithheld,
            G50Rubrics.StampDuty, G50Rubrics.Total, "UNKNOWN", null,
        ];

        // Reversing the form-ordered list and sorting it back must restore the form order. Unknown
        // codes and null both rank int.MaxValue, and ThenBy keeps the unknown code ahead of null.
        Assert.Equal(expected, Enumerable.Reverse(expected).OrderBy(G50Rubrics.DisplayOrder).ThenBy(c => c is null).ToArray());
        Assert.Equal(int.MaxValue, G50Rubrics.DisplayOrder(null));
        // Matching is case-sensitive, so a lower-case code counts as unknown.
        Assert.Equal(int.MaxValue, G50Rubrics.DisplayOrder("tva_nette"));
    }

    [Theory]
    [InlineData("CA_ACTES", true)]
    [InlineData("TVA_COLLECTEE", true)]
    [InlineData("TVA_DEDUCTIBLE", true)]
    [InlineData("TVA_PRECOMPTE", true)]
    [InlineData("TVA_NETTE", true)]
    [InlineData("TVA_CREDIT", true)]
    [InlineData("SAL_BRUT", false)]
    [InlineData("TOTAL", false)]
    [InlineData("tva_nette", false)]
    [InlineData(null, false)]
    public void G50Rubrics_IsVatRubric_covers_the_vat_block_and_its_turnover(string? code, bool expected)
    {
        // Only the exact upper-case turnover and VAT-block codes qualify; salary, total,
        // lower-case and null codes do not.
        Assert.Equal(expected, G50Rubrics.IsVatRubric(code));
    }

    [Fact]
    public void AnnualRubrics_DisplayOrder_prints_turnover_first_total_last_and_unknown_after()
    {
        string?[] expected =
        [
            AnnualRubrics.AnnualTurnover, AnnualRubrics.DeductibleCharges, AnnualRubrics.Depreciation, AnnualRubrics.NetProfit,
            AnnualRubrics.IfuDue, AnnualRubrics.IfuForecast, AnnualRubrics.IfuComplement, AnnualRubrics.IfuFirst,
            AnnualRubrics.IfuSecond, AnnualRubrics.IfuThird, AnnualRubrics.AnnualIrg, AnnualRubrics.Total, "X", null,
        ];

        // The same reverse-then-sort check, with "X" as the unknown code.
        Assert.Equal(expected, Enumerable.Reverse(expected).OrderBy(AnnualRubrics.DisplayOrder).ThenBy(c => c is null).ToArray());
        Assert.Equal(int.MaxValue, AnnualRubrics.DisplayOrder(null));
    }

    [Theory]
    [InlineData(null, TaxRegime.Ifu, true)]
    [InlineData(TaxRegime.Ifu, TaxRegime.Ifu, true)]
    [InlineData(TaxRegime.Ifu, TaxRegime.SimplifiedReal, false)]
    public void FiscalCalendarRules_AppliesTo_null_means_every_regime(TaxRegime? applicable, TaxRegime regime, bool expected)
    {
        // A null applicable regime matches any regime; otherwise the regimes must be equal.
        Assert.Equal(expected, FiscalCalendarRules.AppliesTo(applicable, regime));
    }

    // Monthly: due in the following month (day clamped); quarterly: day days after quarter end; annual: in the given month.
    [Theory]
    [InlineData(DeadlinePeriodicity.Monthly, 20, null, 2025,
        "2025-02-20,2025-03-20,2025-04-20,2025-05-20,2025-06-20,2025-07-20,2025-08-20,2025-09-20,2025-10-20,2025-11-20,2025-12-20,2026-01-20")]
    [InlineData(DeadlinePeriodicity.Monthly, 31, 6, 2024,
        "2024-02-29,2024-03-31,2024-04-30,2024-05-31,2024-06-30,2024-07-31,2024-08-31,2024-09-30,2024-10-31,2024-11-30,2024-12-31,2025-01-31")]
    [InlineData(DeadlinePeriodicity.Quarterly, 30, null, 2025, "2025-04-30,2025-07-30,2025-10-30,2026-01-30")]
    [InlineData(DeadlinePeriodicity.Quarterly, 20, 6, 2025, "2025-04-20,2025-07-20,2025-10-20,2026-01-20")]
    [InlineData(DeadlinePeriodicity.Annual, 30, 4, 2025, "2025-04-30")]
    [InlineData(DeadlinePeriodicity.Annual, 31, null, 2025, "2025-01-31")]
    [InlineData(DeadlinePeriodicity.Annual, 30, 2, 2024, "2024-02-29")]
    [InlineData((DeadlinePeriodicity)0, 20, null, 2025, "")]
    public void FiscalCalendarRules_Occurrences_by_periodicity(DeadlinePeriodicity periodicity, int day, int? month, int year, string expected)
    {
        // In the 2024 monthly row the 31st is clamped to each month's last day, so the January
        // period falls due on 2024-02-29 and the December period on 2025-01-31. In these rows the
        // month argument does not shift monthly or quarterly dates. An annual deadline with no
        // month falls in January, and periodicity 0 yields no dates.
        Assert.Equal(expected, Dates(FiscalCalendarRules.Occurrences(periodicity, day, month, year)));
    }

    [Theory]
    [InlineData(2025, 5, "2025-06-01", true, false, true)]
    [InlineData(2025, 5, "2025-06-01", false, true, true)]
    [InlineData(2025, 5, "2025-06-01", false, false, false)] // previous month still open
    [InlineData(2025, 5, "2025-05-31", true, true, false)]   // current month not elapsed
    [InlineData(2025, 6, "2025-05-15", true, false, false)]  // future month
    [InlineData(2024, 12, "2025-01-01", true, false, true)]  // across the year
    public void FiscalPeriodRules_CanClose_needs_an_elapsed_month_and_a_locked_predecessor(
        int year, int month, string today, bool previousLocked, bool installation, bool expected)
    {
        // May 2025 can close from 1 June, but only if the previous month is locked or the
        // installation flag is set. December 2024 becomes closable on 1 January 2025.
        Assert.Equal(expected, FiscalPeriodRules.CanClose(year, month, Date(today), previousLocked, installation));
    }

    [Theory]
    [InlineData(2025, 1, 2024, 12)]
    [InlineData(2025, 5, 2025, 4)]
    public void FiscalPeriodRules_Previous_wraps_over_the_year(int year, int month, int expectedYear, int expectedMonth)
    {
        // January steps back to December of the previous year.
        Assert.Equal((expectedYear, expectedMonth), FiscalPeriodRules.Previous(year, month));
    }

    [Theory]
    [InlineData(2024, 2, "2024-02-01", "2024-02-29")]
    [InlineData(2025, 2, "2025-02-01", "2025-02-28")]
    [InlineData(2025, 12, "2025-12-01", "2025-12-31")]
    public void FiscalPeriodRules_Bounds_are_first_and_last_day_of_month(int year, int month, string from, string to)
    {
        // The 2024 row checks the leap-year February end.
        Assert.Equal((Date(from), Date(to)), FiscalPeriodRules.Bounds(year, month));
    }

    [Theory]
    [InlineData("0-24000000;24000100-48000000;48000100-", true)]
    [InlineData("0-24000000;24000001-", true)]
    [InlineData("0-24000000;24000100-48000000", true)]
    [InlineData("0-", true)]
    [InlineData("", false)]
    [InlineData("100-24000000;24000100-", false)]       // does not open at zero
    [InlineData("0-;100-200", false)]                    // open band not last
    [InlineData("0-0;100-", false)]                      // zero width
    [InlineData("0-24000000;24000101-", false)]          // hole wider than one dinar
    [InlineData("0-24000000;24000000-", false)]          // touching
    [InlineData("0-24000000;23000000-", false)]          // overlapping
    public void IrgScaleRules_IsCoherent(string spec, bool expected)
    {
        // Per these rows, a coherent scale is non-empty, starts at 0 and has bands of positive
        // width. Only the last band may be open, though a closed last band is also accepted. Each
        // lower bound must come 1 to 100 cents after the previous upper bound: a gap of 101 cents,
        // touching bounds or an overlap all fail.
        Assert.Equal(expected, IrgScaleRules.IsCoherent(Bounds(spec)));
    }

    // Steps rendered "from-to:withholding|..." in cents, ordered by lower bound.
    [Theory]
    [InlineData("De;A;IRG\n0;240000;0\n240001;480000;1150,50\n480001;;5000",
        "0-24000000:0|24000100-48000000:115050|48000100-:500000")]
    [InlineData("0\t240000\t0\r\n240001\t\t100.5", "0-24000000:0|24000100-:10050")]
    [InlineData("from,to,irg\n240001,,100.25\n0,240000,0", "0-24000000:0|24000100-:10025")]
    [InlineData("0;240 000;0\n   \n240\u00A0001;;1\u202F000,5", "0-24000000:0|24000100-:100050")]
    public void IrgScaleCsv_parses_dinars_into_ordered_cent_steps(string csv, string expected)
    {
        var result = IrgScaleCsv.ParseSalaryScale(csv);

        Assert.True(result.IsValid);
        Assert.Equal(0, result.ErrorLine);
        Assert.Equal(expected, string.Join("|", result.Steps.Select(s => $"{s.FromCts}-{s.ToCts}:{s.WithholdingCts}")));
    }

    [Theory]
    [InlineData("", 0)]
    [InlineData("   ", 0)]
    [InlineData("0 240000 0", 0)]                  // no separator
    [InlineData("De;A;IRG", 0)]                    // header only
    [InlineData("0;240000;0\n250000;;0", 0)]       // incoherent: hole
    [InlineData("0;240000\n240001;;0", 1)]         // too few cells
    [InlineData("0;240000;0\nx;;0", 2)]            // header tolerated on line 1 only
    [InlineData("0;240000;0\n240001;abc;0", 2)]
    [InlineData("0;240000;0\n240001;;-5", 2)]
    [InlineData("0;240000;0\n240001;;", 2)]
    public void IrgScaleCsv_fails_naming_the_offending_line(string csv, int expectedLine)
    {
        var result = IrgScaleCsv.ParseSalaryScale(csv);

        Assert.False(result.IsValid);
        Assert.Equal(expectedLine, result.ErrorLine);
        Assert.Empty(result.Steps);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(50, true)]
    [InlineData(51, false)]
    public void AmortizationSchedule_duration_is_1_to_50_years(int years, bool expected)
    {
        // Both ends are inclusive: 1 and 50 are valid, 0 and 51 are not.
        Assert.Equal(expected, AmortizationSchedule.IsValidDuration(years));
    }

    [Theory]
    [InlineData(100000, 3, 33333.33)]
    [InlineData(120000, 5, 24000)]
    [InlineData(0.05, 2, 0.03)] // 0.025 -> away from zero
    public void AmortizationSchedule_AnnualDotation_is_value_over_duration(double value, int years, double expected)
    {
        // The result is rounded to cents half away from zero: 100_000 / 3 gives 33_333.33, and
        // 0.05 / 2 = 0.025 gives 0.03.
        Assert.Equal((decimal)expected, AmortizationSchedule.AnnualDotation((decimal)value, years));
    }

    // Prorata of months held (purchase and disposal months included); the final year takes the exact remainder.
    [Theory]
    [InlineData(120000, 5, "2024-04-15", null, 2023, 0)]
    [InlineData(120000, 5, "2024-04-15", null, 2024, 18000)]     // 9 months
    [InlineData(120000, 5, "2024-04-15", null, 2027, 24000)]
    [InlineData(120000, 5, "2024-04-15", null, 2029, 6000)]      // Jan-Mar, final
    [InlineData(120000, 5, "2024-04-15", null, 2030, 0)]
    [InlineData(120000, 5, "2024-12-31", null, 2024, 2000)]      // one month
    [InlineData(100000, 3, "2024-01-01", null, 2026, 33333.34)]  // absorbs the rounding of earlier years
    [InlineData(100000, 3, "2024-07-01", null, 2024, 16666.67)]
    [InlineData(100000, 3, "2024-07-01", null, 2027, 16666.67)]
    [InlineData(120000, 5, "2024-04-15", "2026-06-10", 2026, 12000)]
    [InlineData(120000, 5, "2024-04-15", "2026-06-10", 2027, 0)]
    public void AmortizationSchedule_DotationForYear_prorates_months_held(
        double value, int years, string acquired, string? disposed, int year, double expected)
    {
        // Trace: 120_000 over 5 years is 24_000 a year. Bought in April 2024, the asset is held
        // April to December, 9 months, giving 18_000. Through 2028 that makes 57 of the 60 months,
        // so 2029 takes the last 3 months, 6_000. Sold in June 2026, it is charged January to
        // June: 12_000. Over three years from January 2024, 2026 takes 100_000 - 2 x 33_333.33 =
        // 33_333.34.
        var dotation = AmortizationSchedule.DotationForYear(
            (decimal)value, years, Date(acquired), disposed is null ? null : Date(disposed), year);

        Assert.Equal((decimal)expected, dotation);
    }

    [Theory]
    [InlineData(120000, 5, "2024-04-15", null, 2023, 120000)]
    [InlineData(120000, 5, "2024-04-15", null, 2024, 102000)]
    [InlineData(120000, 5, "2024-04-15", null, 2028, 6000)]
    [InlineData(120000, 5, "2024-04-15", null, 2029, 0)]
    [InlineData(120000, 5, "2024-04-15", null, 2035, 0)]
    [InlineData(100000, 3, "2024-07-01", null, 2026, 16666.67)]
    [InlineData(120000, 5, "2024-04-15", "2026-06-10", 2026, 66000)]
    public void AmortizationSchedule_NetBookValue_deducts_dotations_through_the_year(
        double value, int years, string acquired, string? disposed, int year, double expected)
    {
        // Net book value is the value minus all dotations up to the end of the year, so before
        // acquisition it is the full value. After disposal in 2026: 120_000 - 18_000 - 24_000 -
        // 12_000 = 66_000. For the July 2024 asset: 100_000 - 16_666.67 - 33_333.33 - 33_333.33 =
        // 16_666.67.
        var net = AmortizationSchedule.NetBookValue(
            (decimal)value, years, Date(acquired), disposed is null ? null : Date(disposed), year);

        Assert.Equal((decimal)expected, net);
    }
}
