using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Revenues;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// One daily bucket of the journal's month view (proposal 7 §4.2).
///
/// <see cref="Date"/> is kept alongside the formatted text: the sidebar mini-calendar draws a tick
/// on the days that hold entries, keyed on the date rather than on a localised string.
/// </summary>
public sealed class RevenueDayRow
{
    /// <summary>
    /// All text is computed once here and the row is immutable, so a language change only shows
    /// after the rows are rebuilt.
    /// </summary>
    private RevenueDayRow(LocalizationService localization, RevenueMonthDayDto dto)
    {
        Date = dto.Date;
        DateText = RevenueText.FormatDate(dto.Date);
        LineCount = dto.LineCount;
        Amount = RevenueText.FormatAmountDa(localization, dto.TotalCts);
        // Sign is read from the raw cents, not from the formatted Amount text, so the negative
        // styling never depends on how the amount is rendered.
        IsNegative = dto.TotalCts < 0;
        IsClosed = dto.IsClosed;
        StatusText = localization.GetString(dto.IsClosed ? "Revenues_Status_Closed" : "Revenues_Status_Open");
    }

    public DateOnly Date { get; }
    public string DateText { get; }
    public int LineCount { get; }
    public string Amount { get; }
    public bool IsNegative { get; }
    public bool IsClosed { get; }
    public string StatusText { get; }

    /// <summary>
    /// Arguments are checked before the constructor dereferences them.
    /// </summary>
    public static RevenueDayRow From(LocalizationService localization, RevenueMonthDayDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new RevenueDayRow(localization, dto);
    }
}
