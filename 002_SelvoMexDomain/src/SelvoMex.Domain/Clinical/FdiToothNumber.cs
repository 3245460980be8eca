namespace SelvoMex.Domain.Clinical;

/// <summary>
/// The World Dental Federation (FDI) two-digit tooth notation: the first digit is the quadrant
/// (1 upper right, 2 upper left, 3 lower left, 4 lower right) and the second is the position
/// within it, counted from the median line outwards (1 central incisor ... 8 third molar, or
/// 5 second molar for the temporary dentition).
/// </summary>
public static class FdiToothNumber
{
    /// <summary>Every notation a chart may reference, in quadrant order.</summary>
    public static IReadOnlyList<int> All { get; } = BuildAll();

    private const int FirstPermanentQuadrant = 1;
    private const int LastPermanentQuadrant = 4;
    private const int FirstTemporaryQuadrant = 5;
    private const int LastTemporaryQuadrant = 8;

    private const int TeethPerPermanentQuadrant = 8;
    private const int TeethPerTemporaryQuadrant = 5;
    private const int QuadrantSize = 10;

    /// <summary>
    /// A tooth notation is valid when its quadrant is one of the eight dental quadrants and its
    /// position stays within that quadrant's tooth count.
    /// </summary>
    public static bool IsValid(int fdiNumber)
    {
        // Integer split, e.g. 47 gives quadrant 4 and position 7; negative and three-digit values
        // fall outside every quadrant.
        var quadrant = fdiNumber / QuadrantSize;
        var position = fdiNumber % QuadrantSize;

        // Rejects multiples of ten such as 10 or 50, and the negative remainders that negative
        // input produces.
        if (position < 1)
        {
            return false;
        }

        return quadrant switch
        {
            >= FirstPermanentQuadrant and <= LastPermanentQuadrant => position <= TeethPerPermanentQuadrant,
            >= FirstTemporaryQuadrant and <= LastTemporaryQuadrant => position <= TeethPerTemporaryQuadrant,
            _ => false
        };
    }

    /// <summary>True when a notation was supplied but cannot map onto any tooth.</summary>
    public static bool IsInvalidWhenProvided(int? fdiNumber)
    {
        // A null notation counts as absent, not invalid, so this returns false for it.
        return fdiNumber is { } value && !IsValid(value);
    }

    private static int[] BuildAll()
    {
        const int PermanentTeeth = 4 * TeethPerPermanentQuadrant;
        const int TemporaryTeeth = 4 * TeethPerTemporaryQuadrant;

        // Capacity 52: 4 × 8 permanent plus 4 × 5 temporary teeth.
        var teeth = new List<int>(PermanentTeeth + TemporaryTeeth);

        for (var quadrant = FirstPermanentQuadrant; quadrant <= LastTemporaryQuadrant; quadrant++)
        {
            // Quadrants 5 to 8 hold the temporary dentition.
            var teethInQuadrant = quadrant >= FirstTemporaryQuadrant ? TeethPerTemporaryQuadrant : TeethPerPermanentQuadrant;

            for (var position = 1; position <= teethInQuadrant; position++)
            {
                // Quadrant 5, position 3 gives 53.
                teeth.Add((quadrant * QuadrantSize) + position);
            }
        }

        return teeth.ToArray();
    }
}
