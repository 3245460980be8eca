namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Formats one aggregate row's cell values: counts, percentages, quantities
/// and the dash shown where a value is absent.
/// </summary>
/// <remarks>
/// <para>
/// Percentages are integer and floored: 383 of 384 renders 99 %, not 100 %.
/// A share with nothing to divide by is absent rather than zero.
/// </para>
/// </remarks>
internal static class ReportRowFormat
{
    /// <summary>What a cell shows when it has no value.</summary>
    internal const string Absent = "—";

    /// <summary>The text, or the dash when it is empty or blank.</summary>
    internal static string Or(string value)
    {
        // Whitespace-only text counts as blank and shows the dash.
        return string.IsNullOrWhiteSpace(value) ? Absent : value;
    }

    /// <summary>The date, or the dash when it is absent.</summary>
    internal static string Or(DateOnly? value)
    {
        return value.HasValue ? ReportText.Date(value.Value) : Absent;
    }

    internal static string Or(int? value)
    {
        return value.HasValue ? value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : Absent;
    }

    internal static string Count(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A share with nothing to divide by is absent.</summary>
    internal static string Percent(int numerator, int denominator)
    {
        // A zero denominator gives the dash rather than a DivideByZeroException; otherwise integer
        // division drops the remainder, so 1 of 3 shows 33 %.
        return denominator == 0 ? Absent : ((numerator * 100) / denominator).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
    }

    /// <summary>At most two decimals, trailing zeros dropped.</summary>
    internal static string Quantity(double value)
    {
        // Invariant culture keeps the decimal point a period; 2.0 shows "2", 1.50 shows "1.5".
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
