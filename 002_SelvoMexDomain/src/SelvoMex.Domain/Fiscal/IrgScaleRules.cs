namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Pure invariants of a scale of steps (TAO-012-R2, M03.EP03). A scale is an ordered bracket list whose
/// bounds are plain lower/upper cut values in cents.
/// </summary>
public static class IrgScaleRules
{
    /// <summary>
    /// The largest tolerated gap between one band's upper cut and the next band's lower cut, in
    /// cents (one whole dinar). A wider gap is read as a hole in the scale.
    /// </summary>
    private const long MaxGapCts = 100;

    /// <summary>
    /// True when the bounds, given in ascending <c>FromCts</c> order, form one coherent scale: it opens
    /// at zero, every closed band has a positive width and is followed within one dinar by the next, and
    /// only the last band may leave its upper bound open.
    /// </summary>
    public static bool IsCoherent(IReadOnlyList<(long FromCts, long? ToCts)> bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);

        // An empty scale, or one whose first band does not start at zero, is refused.
        if (bounds.Count == 0 || bounds[0].FromCts != 0)
            return false;

        for (var index = 0; index < bounds.Count; index++)
        {
            var (fromCts, toCts) = bounds[index];
            var isLast = index == bounds.Count - 1;

            // Order of FromCts is not checked here; IrgScaleCsv sorts before calling.
            if (toCts is null)
            {
                // An open upper bound is the high band - only the last band may leave its top unbounded.
                if (!isLast)
                    return false;
                continue;
            }

            // A closed band needs a strictly positive width.
            if (toCts <= fromCts)
                return false;

            // Contiguous within one dinar: a larger hole breaks the scale.
            if (!isLast)
            {
                var nextFrom = bounds[index + 1].FromCts;
                // The next band must start strictly above this band's top and at most 100 cents
                // above it. For example, after a top of 3000000, a next start from 3000001 to
                // 3000100 passes, while 3000000 (overlap) or 3000101 (hole) fails.
                if (nextFrom <= toCts.Value || nextFrom - toCts.Value > MaxGapCts)
                    return false;
            }
        }

        return true;
    }
}
