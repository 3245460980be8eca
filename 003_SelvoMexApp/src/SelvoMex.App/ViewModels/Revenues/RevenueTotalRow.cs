namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// One caption/amount pair of the journal's summary strip (proposal 7 §4.3).
///
/// "The day" or "the month": the strip shows one, depending on the pane.
/// </summary>
public sealed class RevenueTotalRow
{
    /// <summary>
    /// Amount arrives already formatted, and none of the values are checked, so the caller owns
    /// their wording.
    /// </summary>
    public RevenueTotalRow(string caption, string amount, int lineCount)
    {
        Caption = caption;
        Amount = amount;
        LineCount = lineCount;
    }

    public string Caption { get; }
    public string Amount { get; }
    public int LineCount { get; }
}
