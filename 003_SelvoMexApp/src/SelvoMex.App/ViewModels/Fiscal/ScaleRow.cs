using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// GridPresenterVM row for an income-tax scale line — one <see cref="IrgBracketRowDto"/>
/// (rate bracket) or <see cref="IrgSalaryStepDto"/> (salary step).
/// </summary>
/// <param name="RangeText">Lower → upper bound; an open-ended band shows an ellipsis.</param>
/// <param name="ValueText">The line's worth — a rate (brackets) or a withholding (steps).</param>
/// <param name="PeriodText">Validity period "from → to".</param>
public sealed record ScaleRow(string RangeText, string ValueText, string PeriodText, bool IsInForce)
{
    /// <summary>Maps a rate bracket to its presenter row.</summary>
    public static ScaleRow From(IrgBracketRowDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // The rate keeps at most two decimals and drops trailing zeros, so 20 shows as "20 %" and
        // 12.5 as "12.5 %".
        return new ScaleRow(
            Range(dto.LowerBoundCts, dto.UpperBoundCts),
            $"{dto.RatePercent.ToString("0.##", MoneyFormat.Dinar)} %",
            TaxParameterRow.Period(dto.StartDate, dto.EndDate),
            dto.IsInForce);
    }

    /// <summary>Maps a salary step to its presenter row.</summary>
    public static ScaleRow From(IrgSalaryStepDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new ScaleRow(
            Range(dto.FromCts, dto.ToCts),
            MoneyFormat.FromCentimes(dto.WithholdingCts),
            TaxParameterRow.Period(dto.StartDate, dto.EndDate),
            dto.IsInForce);
    }

    /// <summary>
    /// Shared by both mappers so bracket and step bounds render the same way. A null upper bound
    /// means the band has no ceiling and shows "…".
    /// </summary>
    private static string Range(long fromCts, long? toCts) =>
        $"{MoneyFormat.FromCentimes(fromCts)} → {(toCts.HasValue ? MoneyFormat.FromCentimes(toCts.Value) : "…")}";
}
