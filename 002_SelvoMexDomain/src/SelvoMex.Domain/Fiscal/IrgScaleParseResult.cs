using System.Collections.Generic;

namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Outcome of parsing an IRG scale (<c>bareme IRG</c>) CSV.
/// </summary>
public sealed record IrgScaleParseResult(bool IsValid, int ErrorLine, IReadOnlyList<IrgScaleStepLine> Steps)
{
    /// <summary>
    /// Success always reports ErrorLine 0.
    /// </summary>
    public static IrgScaleParseResult Parsed(IReadOnlyList<IrgScaleStepLine> steps) => new(true, 0, steps);
    /// <summary>
    /// Failure carries an empty list rather than null, so Steps is always safe to enumerate.
    /// </summary>
    public static IrgScaleParseResult Failed(int line) => new(false, line, []);
}
