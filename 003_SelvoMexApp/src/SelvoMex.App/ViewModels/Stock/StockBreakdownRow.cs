using SelvoMex.App.Services;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// One line of the stock breakdown's group tables: a group label (category, or alert bucket) with
/// its DA-formatted value and line count.
/// </summary>
public sealed class StockBreakdownRow
{
    private StockBreakdownRow(string label, string amount, string lineCount)
    {
        Label = label;
        Amount = amount;
        LineCount = lineCount;
    }

    public string Label { get; }
    public string Amount { get; }
    public string LineCount { get; }

    public static StockBreakdownRow From(LocalizationService localization, string label, long amountCts, int lineCount)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // All three values are formatted once here, so the row holds only display strings. A null
        // localization throws before any formatting runs.
        return new StockBreakdownRow(
            StockText.OrDash(localization, label),
            StockText.FormatAmountDa(localization, amountCts),
            StockText.FormatCount(lineCount));
    }
}
