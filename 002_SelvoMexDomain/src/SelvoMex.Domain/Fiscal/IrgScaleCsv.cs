using System.Globalization;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Domain.Fiscal;

/// <summary>One parsed line of the employment-income withholding scale: the band and its withholding.</summary>
/// <param name="FromCts">The band's lower bound, in cents.</param>
/// <param name="ToCts">The band's upper bound, in cents; <c>null</c> is the open high band.</param>
/// <param name="WithholdingCts">The band's IRG withholding, in cents.</param>
public readonly record struct IrgScaleStepLine(long FromCts, long? ToCts, long WithholdingCts);

/// <summary>
/// Parses the employment-income withholding scale from a spreadsheet export
/// (TAO-012-R2, M03.EP03), accepting <c>;</c>, tabulation or <c>,</c> as the cell separator and
/// the open upper bound written as an empty cell. Amounts arrive in dinars and are stored in cents.
/// Pure calculation - no persistence.
/// </summary>
public static class IrgScaleCsv
{
    /// <summary>
    /// The first of these found anywhere in the text wins, in this order. A file with any ';'
    /// splits on ';' even if it also contains commas.
    /// </summary>
    private static readonly char[] Separators = [';', '\t', ','];

    /// <summary>
    /// Reads a salary-scale file. Cells carry the band's lower bound, its upper bound (blank for the
    /// open high band) and the withholding (IRG) of the band. Rows must meet
    /// <see cref="IrgScaleRules.IsCoherent"/>; a failure on one row names it, 1-based.
    /// </summary>
    public static IrgScaleParseResult ParseSalaryScale(string csv)
    {
        // Failure row 0 names no particular row.
        if (string.IsNullOrWhiteSpace(csv))
            return IrgScaleParseResult.Failed(0);

        // Handles both LF and CRLF. Blank lines are dropped, so lineNumber counts non-empty lines
        // rather than physical ones.
        var rows = csv.Split(['\r', '\n'], options: StringSplitOptions.RemoveEmptyEntries);
        // Array.Find returns '\0' when no separator occurs.
        var separator = Array.Find(Separators, csv.Contains);
        if (separator == '\0')
            return IrgScaleParseResult.Failed(0);

        // When the comma is not the cell separator, it is read as the decimal mark.
        var decimalComma = separator != ',';

        var steps = new List<IrgScaleStepLine>();
        var lineNumber = 0;
        foreach (var row in rows)
        {
            lineNumber++;
            var cells = row.Split(separator, StringSplitOptions.TrimEntries);

            // A whitespace-only row is skipped; any other row with fewer than three cells fails.
            // Cells past the third are ignored.
            if (cells.Length < 3)
            {
                if (cells.Length > 1 || !string.IsNullOrWhiteSpace(cells[0]))
                    return IrgScaleParseResult.Failed(lineNumber);
                continue;
            }

            if (!TryParseAmount(cells[0], decimalComma, out var from))
            {
                // The header row reads as a line that does not parse - tolerated on line 1 only.
                if (lineNumber == 1)
                    continue;

                return IrgScaleParseResult.Failed(lineNumber);
            }

            long? to = null;
            // A blank second cell marks the open high band.
            if (!string.IsNullOrWhiteSpace(cells[1]))
            {
                if (!TryParseAmount(cells[1], decimalComma, out var upper))
                    return IrgScaleParseResult.Failed(lineNumber);
                to = upper;
            }

            if (!TryParseAmount(cells[2], decimalComma, out var withholding))
                return IrgScaleParseResult.Failed(lineNumber);

            steps.Add(new IrgScaleStepLine(from, to, withholding));
        }

        // A file holding only a header or blank rows yields no steps and fails.
        if (steps.Count == 0)
            return IrgScaleParseResult.Failed(0);

        // Rows may come in any order; they are sorted before the check IsCoherent relies on. A
        // coherence failure names no row.
        var ordered = steps.OrderBy(static s => s.FromCts).ToList();
        var coherent = IrgScaleRules.IsCoherent(ordered.Select(static s => (s.FromCts, s.ToCts)).ToList());
        return coherent
            ? IrgScaleParseResult.Parsed(ordered)
            : IrgScaleParseResult.Failed(0);
    }

    private static bool TryParseAmount(string cell, bool decimalComma, out long centimes)
    {
        centimes = 0;
        // Strips spaces, no-break spaces (U+00A0) and narrow no-break spaces (U+202F) used as
        // thousands separators. For example, "1 234,50" with ';' becomes "1234.50" dinars.
        var normalised = cell.Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace("\u202F", string.Empty, StringComparison.Ordinal);
        if (decimalComma)
            normalised = normalised.Replace(',', '.');

        // Invariant culture reads '.' as the decimal mark. A negative amount is refused.
        if (!decimal.TryParse(normalised, NumberStyles.Number, CultureInfo.InvariantCulture, out var dinars)
            || dinars < 0)
            return false;

        // Rounds half away from zero to whole cents.
        centimes = (long)Math.Round(dinars * MoneyFormat.CentimesPerDinar, MidpointRounding.AwayFromZero);
        return true;
    }
}
