/*
 * Pins the domain's clinical rules with table-driven cases. PediatricDoseCalculator is checked for
 * weight parsing and bounded validation, the per-dose milligram and millilitre band, and
 * volume-to-milligram conversion. FdiToothNumber is checked for validity and the order of its All
 * list, and ToothStateSuggestion for its category-to-state mapping. Expected numbers are passed as
 * double, since attributes cannot hold decimal constants, and cast back to decimal for exact
 * comparison, so every rounding step shows in the expected values.
 */
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Domain;

public class ClinicalRulesTests
{
    // French decimal comma or point, whole string checked, a mark needs a digit after it, weight > 0.
    [Theory]
    [InlineData("10,5", true, 10.5)]
    [InlineData("10.5", true, 10.5)]
    [InlineData(" 12 ", true, 12)]
    [InlineData(".5", true, 0.5)]
    [InlineData("10,", false, 0)]
    [InlineData(",", false, 0)]
    [InlineData("-", false, 0)]
    [InlineData("1,2.3", false, 0)]
    [InlineData("10a", false, 0)]
    [InlineData("1 0", false, 0)]
    [InlineData("1-0", false, 0)]
    [InlineData("-5", false, 0)]
    [InlineData("0", false, 0)]
    [InlineData("   ", false, 0)]
    [InlineData(null, false, 0)]
    public void TryParseWeightKg_accepts_comma_or_point_and_refuses_anything_else(string? raw, bool ok, double expected)
    {
        // Parsing fails on nulls, blanks, trailing marks, mixed separators, inner spaces or
        // dashes, negatives and zero. On failure the out weight must still be exactly 0.
        Assert.Equal(ok, PediatricDoseCalculator.TryParseWeightKg(raw, out var weight));
        Assert.Equal((decimal)expected, weight);
    }

    // Bounds are inclusive; an out-of-bounds or unparsable weight yields zero.
    [Theory]
    [InlineData("10", true, 10)]
    [InlineData("20,0", true, 20)]
    [InlineData("9.9", false, 0)]
    [InlineData("20.5", false, 0)]
    [InlineData("abc", false, 0)]
    public void TryValidateWeightKg_keeps_weight_only_within_inclusive_bounds(string raw, bool ok, double expected)
    {
        // Both bounds are inclusive: "10" and "20,0" pass between 10 and 20, while "9.9" and
        // "20.5" fail.
        Assert.Equal(ok, PediatricDoseCalculator.TryValidateWeightKg(raw, 10m, 20m, out var weight));
        Assert.Equal((decimal)expected, weight);
    }

    // mg/dose = weight x mg/kg/day / doses, capped at max/doses, min rounded up and max down to 10 mg,
    // then to 0.5 mL (min up, max down); a crossed band collapses onto the lower bound, or onto the largest volume
    // within the computed maximum when that bound passes it; interval only when 24 % doses == 0.
    [Theory]
    [InlineData(15, 50, 100, 3, null, 50, 250, 500, 5, 10, 8)]
    [InlineData(13.7, 50, 100, 3, null, 50, 250, 450, 5, 9, 8)]     // 228.3 -> 230 mg -> 4.6 -> 5 mL ; 456.7 -> 450 mg -> 9 mL
    [InlineData(12, 60, 60, 4, null, 24, 180, 180, 7.5, 7.5, 6)]
    [InlineData(11, 60, 60, 4, null, 24, 156, 156, 6.5, 6.5, 6)]     // 165 -> 170/160 mg -> 7.5 / 6.5 mL -> crossed, 180 mg > 165 -> 6.5
    [InlineData(40, 50, 100, 3, 1000.0, 50, 325, 325, 6.5, 6.5, 8)]   // ceiling 333.3 mg -> 340/330 mg -> 7 / 6.5 mL -> 6.5, not 350 mg
    [InlineData(40, 50, 100, 2, 2000.0, 50, 1000, 1000, 20, 20, 12)]   // capped at 1000 mg per dose
    [InlineData(10, 50, 50, 5, null, 50, 100, 100, 2, 2, null)]      // 24 h not divisible by 5
    [InlineData(10, 20, 20, 1, null, 40, 200, 200, 5, 5, 24)]
    public void ComputeRange_builds_the_band_inside_the_weight_range(
        double weight, double mgMin, double mgMax, int doses, double? maxPerDay, double concentration,
        double expMgMin, double expMgMax, double expMlMin, double expMlMax, int? expHours)
    {
        // Trace of the first row: 15 kg x 50 / 3 = 250 mg and 15 x 100 / 3 = 500 mg. At 50 mg/mL
        // these give 5 and 10 mL, and 24 / 3 = 8 h. In the 12 kg row, 12 x 60 / 4 = 180 mg, which
        // at 24 mg/mL is exactly 7.5 mL, every 6 h.
        var range = PediatricDoseCalculator.ComputeRange(
            (decimal)weight, (decimal)mgMin, (decimal)mgMax, doses, (decimal?)maxPerDay, (decimal)concentration);

        Assert.NotNull(range);
        Assert.Equal((decimal)expMgMin, range.MgPerDoseMin);
        Assert.Equal((decimal)expMgMax, range.MgPerDoseMax);
        Assert.Equal((decimal)expMlMin, range.MlPerDoseMin);
        Assert.Equal((decimal)expMlMax, range.MlPerDoseMax);
        // The dose count passes through unchanged.
        Assert.Equal(doses, range.DosesPerDay);
        // Stays null when 24 is not a multiple of the dose count, as in the 5-dose row.
        Assert.Equal(expHours, range.HoursBetweenDoses);
    }

    /// <summary>
    /// Each row breaks one precondition: weight zero or negative, zero doses, zero concentration,
    /// zero minimum, minimum above maximum, or a daily cap given but not positive. A null cap is
    /// valid and appears in the passing rows.
    /// </summary>
    [Theory]
    [InlineData(0, 50, 100, 3, null, 50)]
    [InlineData(-1, 50, 100, 3, null, 50)]
    [InlineData(10, 50, 100, 0, null, 50)]
    [InlineData(10, 50, 100, 3, null, 0)]
    [InlineData(10, 0, 100, 3, null, 50)]
    [InlineData(10, 60, 50, 3, null, 50)]
    [InlineData(10, 50, 100, 3, 0.0, 50)]
    [InlineData(10, 50, 100, 3, -5.0, 50)]
    public void ComputeRange_returns_null_for_unusable_input(
        double weight, double mgMin, double mgMax, int doses, double? maxPerDay, double concentration)
    {
        Assert.Null(PediatricDoseCalculator.ComputeRange(
            (decimal)weight, (decimal)mgMin, (decimal)mgMax, doses, (decimal?)maxPerDay, (decimal)concentration));
    }

    [Theory]
    [InlineData(5, 50, 250.0)]
    [InlineData(2.5, 24, 60.0)]
    [InlineData(0, 50, null)]
    [InlineData(5, 0, null)]
    [InlineData(-1, 50, null)]
    public void MilligramsForVolume_is_volume_times_concentration_or_null(double ml, double concentration, double? expected)
    {
        // 5 mL x 50 mg/mL = 250 mg and 2.5 x 24 = 60 mg. A zero or negative volume or
        // concentration gives null, not zero.
        Assert.Equal((decimal?)expected, PediatricDoseCalculator.MilligramsForVolume((decimal)ml, (decimal)concentration));
    }

    // Quadrants 1-4 hold 8 teeth, 5-8 hold 5; position 0 and other quadrants are invalid.
    [Theory]
    [InlineData(11, true)]
    [InlineData(18, true)]
    [InlineData(28, true)]
    [InlineData(48, true)]
    [InlineData(51, true)]
    [InlineData(55, true)]
    [InlineData(85, true)]
    [InlineData(10, false)]
    [InlineData(19, false)]
    [InlineData(49, false)]
    [InlineData(56, false)]
    [InlineData(86, false)]
    [InlineData(91, false)]
    [InlineData(9, false)]
    [InlineData(0, false)]
    [InlineData(111, false)]
    [InlineData(-11, false)]
    public void FdiToothNumber_IsValid_follows_the_quadrant_tooth_counts(int fdi, bool expected)
    {
        // Quadrants 1 to 4 accept positions 1 to 8 and quadrants 5 to 8 accept 1 to 5. Position 0,
        // quadrant 9, single digits, three digits and negatives are all refused.
        Assert.Equal(expected, FdiToothNumber.IsValid(fdi));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData(36, false)]
    [InlineData(39, true)]
    public void FdiToothNumber_IsInvalidWhenProvided_ignores_a_missing_number(int? fdi, bool expected)
    {
        // A null number counts as not provided, so it is not invalid. A provided number is invalid
        // only when IsValid refuses it, as with 39.
        Assert.Equal(expected, FdiToothNumber.IsInvalidWhenProvided(fdi));
    }

    [Fact]
    public void FdiToothNumber_All_lists_32_permanent_then_20_temporary_teeth_in_quadrant_order()
    {
        // Quadrant q runs from 1 to 8, with positions 1 to 8 when q is 4 or less and 1 to 5
        // otherwise, and each number is q x 10 + p. This gives 11 to 18 up to 41 to 48, then 51 to
        // 55 up to 81 to 85, or 4 x 8 + 4 x 5 = 52 teeth.
        var expected = Enumerable.Range(1, 8)
            .SelectMany(q => Enumerable.Range(1, q <= 4 ? 8 : 5).Select(p => (q * 10) + p))
            .ToArray();

        Assert.Equal(52, expected.Length);
        Assert.Equal(expected, FdiToothNumber.All);
    }

    [Theory]
    [InlineData(ActCategory.DC, ToothState.Filled)]
    [InlineData(ActCategory.Prosthesis, ToothState.Crowned)]
    [InlineData(ActCategory.Implant, ToothState.ImplantPlaced)]
    [InlineData(ActCategory.ODF, null)]
    [InlineData(ActCategory.PARO, null)]
    [InlineData(ActCategory.PATHO, null)]
    public void ToothStateSuggestion_maps_only_predictable_categories(ActCategory category, ToothState? expected)
    {
        // Only DC, Prosthesis and Implant map to a state; ODF, PARO and PATHO yield null.
        Assert.Equal(expected, ToothStateSuggestion.ForCategory(category));
    }
}
