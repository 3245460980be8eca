using System.Globalization;

namespace SelvoMex.Domain.Clinical;

/// <summary>
/// A single dose range, in mg per dose and the suspension volume that delivers it.
/// A prescription is written as a band rather than one figure: the weight
/// rounds both ends and a liquid only moves in fixed steps.
/// </summary>
public sealed record PediatricDoseRange(
    decimal MgPerDoseMin,
    decimal MgPerDoseMax,
    decimal MlPerDoseMin,
    decimal MlPerDoseMax,
    int DosesPerDay,
    int? HoursBetweenDoses)
{
    public bool IsSingleValue => MlPerDoseMin == MlPerDoseMax;

    public bool Contains(decimal mlPerDose)
        => mlPerDose >= MlPerDoseMin && mlPerDose <= MlPerDoseMax;
}

/// <summary>
/// Weight-based dosing with an optional daily ceiling.
///
/// Dose is <c>mgPerKgPerDayMin..Max</c> x weight / <c>dosesPerDay</c>, clamped to
/// <c>maxMgPerDay</c> / <c>dosesPerDay</c> when a ceiling is given, then converted to
/// millilitres with the suspension concentration.
///
/// Rounding is deliberately asymmetric: the lower bound is rounded up and the upper bound
/// down, so the band stays inside the computed range. When the two cross, the band
/// collapses onto the lower bound, or onto the largest measurable volume within the
/// computed maximum when the rounded lower bound passes it.
/// </summary>
public static class PediatricDoseCalculator
{
    /// <summary>
    /// A legible prescription figure: prescribers do not write 148 mg, so the bound is
    /// carried to a 10 mg step before it is turned into millilitres.
    /// </summary>
    private static readonly decimal MilligramStepMg = 10m;

    /// <summary>
    /// The smallest graduation the calibrated syringe marks (0.5 mL). A fraction
    /// outside these steps is noise that the caregiver cannot measure.
    /// </summary>
    private static readonly decimal VolumeStepMl = 0.5m;

    /// <summary>Hours in the dosing day; the divisor of the even interval.</summary>
    private const int HoursPerDay = 24;

    /// <summary>
    /// Parses a weight in kilograms, accepting either the French decimal comma or a
    /// point (<c>10,5</c>, <c>10.5</c>) so the same box works on every keyboard a
    /// secretary or a caregiver's phone can produce.
    ///
    /// The comma is turned into a point and the value parsed with
    /// <see cref="CultureInfo.InvariantCulture"/>, so the server's culture plays no part.
    /// </summary>
    public static bool TryParseWeightKg(string? rawWeight, out decimal weightKg)
    {
        weightKg = 0m;

        if (string.IsNullOrWhiteSpace(rawWeight))
        {
            return false;
        }

        var normalized = rawWeight.Trim();
        var hasDigit = false;
        var hasDecimalMark = false;
        var decimalDigitAfterMark = false;

        // Every character is checked before anything is parsed: a letter mid-string must
        // refuse the whole value, not merely truncate it.
        for (var i = 0; i < normalized.Length; i++)
        {
            var character = normalized[i];
            if (character is ',' or '.')
            {
                if (hasDecimalMark)
                {
                    return false;
                }

                hasDecimalMark = true;
                continue;
            }

            if (character is >= '0' and <= '9')
            {
                hasDigit = true;
                decimalDigitAfterMark |= hasDecimalMark;
                continue;
            }

            if (character == '-' && i == 0)
            {
                continue;
            }

            return false;
        }

        // A lone "." or "," carries no number, and "10," has a digit but no fraction.
        // A mark with no digit after it is refused.
        if (!hasDigit || (hasDecimalMark && !decimalDigitAfterMark))
        {
            return false;
        }

        if (!decimal.TryParse(
                normalized.Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var parsed)
            || parsed <= 0m)
        {
            return false;
        }

        weightKg = parsed;
        return true;
    }

    /// <summary>Whether the weight falls inside the guideline's validity bounds (inclusive).</summary>
    public static bool IsWeightWithinBounds(decimal weightKg, decimal minWeightKg, decimal maxWeightKg)
        => weightKg > 0m && weightKg >= minWeightKg && weightKg <= maxWeightKg;

    /// <summary>
    /// The one weight check every entry point shares: the weight must parse and fall within
    /// the bounds, otherwise <paramref name="weightKg"/> is zero.
    /// </summary>
    public static bool TryValidateWeightKg(string? rawWeight, decimal minWeightKg, decimal maxWeightKg, out decimal weightKg)
    {
        if (TryParseWeightKg(rawWeight, out var parsed) && IsWeightWithinBounds(parsed, minWeightKg, maxWeightKg))
        {
            weightKg = parsed;
            return true;
        }

        weightKg = 0m;
        return false;
    }

    /// <summary>
    /// Produces the dosing band for a child. Null when any input is unusable so a
    /// caller never prints a figure built from garbage.
    /// </summary>
    public static PediatricDoseRange? ComputeRange(
        decimal weightKg,
        decimal mgPerKgPerDayMin,
        decimal mgPerKgPerDayMax,
        int dosesPerDay,
        decimal? maxMgPerDay,
        decimal concentrationMgPerMl)
    {
        if (weightKg <= 0m
            || dosesPerDay <= 0
            || concentrationMgPerMl <= 0m
            || mgPerKgPerDayMin <= 0m
            || mgPerKgPerDayMax < mgPerKgPerDayMin
            || (maxMgPerDay.HasValue && maxMgPerDay.Value <= 0m))
        {
            return null;
        }

        var rawMinimumMgPerDose = weightKg * mgPerKgPerDayMin / dosesPerDay;
        var rawMaximumMgPerDose = weightKg * mgPerKgPerDayMax / dosesPerDay;

        var cappedMinimum = rawMinimumMgPerDose;
        var cappedMaximum = rawMaximumMgPerDose;

        if (maxMgPerDay is { } maxPerDay)
        {
            var ceilingMgPerDose = maxPerDay / dosesPerDay;
            cappedMinimum = Math.Min(rawMinimumMgPerDose, ceilingMgPerDose);
            cappedMaximum = Math.Min(rawMaximumMgPerDose, ceilingMgPerDose);
        }

        var legibleMinimumMg = CeilingToStep(cappedMinimum, MilligramStepMg);
        var legibleMaximumMg = FloorToStep(cappedMaximum, MilligramStepMg);

        var minimumMl = CeilingToStep(legibleMinimumMg / concentrationMgPerMl, VolumeStepMl);
        var maximumMl = FloorToStep(legibleMaximumMg / concentrationMgPerMl, VolumeStepMl);

        if (maximumMl < minimumMl)
        {
            if (minimumMl * concentrationMgPerMl > cappedMaximum)
            {
                var withinMaximumMl = FloorToStep(cappedMaximum / concentrationMgPerMl, VolumeStepMl);
                if (withinMaximumMl > 0m)
                {
                    minimumMl = withinMaximumMl;
                }
            }

            maximumMl = minimumMl;
        }

        // An even interval exists only when the day divides by the dose count without
        // remainder; otherwise none is given.
        int? hoursBetweenDoses =
            HoursPerDay % dosesPerDay == 0
                ? HoursPerDay / dosesPerDay
                : null;

        return new PediatricDoseRange(
            MgPerDoseMin: minimumMl * concentrationMgPerMl,
            MgPerDoseMax: maximumMl * concentrationMgPerMl,
            MlPerDoseMin: minimumMl,
            MlPerDoseMax: maximumMl,
            DosesPerDay: dosesPerDay,
            HoursBetweenDoses: hoursBetweenDoses);
    }

    /// <summary>Milligrams delivered by a volume of suspension; null when either input is not positive.</summary>
    public static decimal? MilligramsForVolume(decimal mlPerDose, decimal concentrationMgPerMl)
    {
        if (mlPerDose <= 0m || concentrationMgPerMl <= 0m)
        {
            return null;
        }

        return mlPerDose * concentrationMgPerMl;
    }

    private static decimal CeilingToStep(decimal value, decimal step)
        => Math.Ceiling(value / step) * step;

    private static decimal FloorToStep(decimal value, decimal step)
        => Math.Floor(value / step) * step;
}
