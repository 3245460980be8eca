using System.Globalization;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// GridPresenterVM row for one <see cref="TaxParameterRowDto"/> on the TaxParameters
/// administration screen.
/// </summary>
/// <remarks>
/// Percentages are shown with a " %" suffix; the raw value and the percent flag
/// travel on the row, so no second lookup is needed for editing.
/// </remarks>
public sealed record TaxParameterRow(
    string Code,
    string ValueText,
    string RawValue,
    bool IsPercent,
    string PeriodText,
    string Comment,
    bool IsInForce)
{
    /// <summary>Maps a catalogue row to its presenter row.</summary>
    public static TaxParameterRow From(TaxParameterRowDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);

        // Every unit other than Percent is formatted as a dinar amount. The value here is in
        // dinars, unlike the centime bounds in ScaleRow.
        var valueText = dto.Unit == Domain.Enums.TaxParameterUnit.Percent
            ? $"{dto.Value.ToString("0.####", MoneyFormat.Dinar)} %"
            : MoneyFormat.FromDinars(dto.Value);

        // RawValue uses the invariant culture, so it does not depend on the display provider used
        // for ValueText. Both texts round past four decimals, so 1.23456 becomes "1.2346".
        return new TaxParameterRow(
            dto.Code,
            valueText,
            dto.Value.ToString("0.####", CultureInfo.InvariantCulture),
            dto.Unit == Domain.Enums.TaxParameterUnit.Percent,
            Period(dto.StartDate, dto.EndDate),
            dto.Comment ?? string.Empty,
            dto.IsInForce);
    }

    // The grid's period column: "from → to", an open end shown as an ellipsis.
    internal static string Period(DateOnly startDate, DateOnly? endDate) =>
        string.Create(CultureInfo.InvariantCulture, $"{startDate:yyyy-MM-dd} → {(endDate.HasValue ? endDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "…")}");
}
