namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Declared taxes plus CASNOS under each regime, side by side, as decision support (M03.EP04).
/// The difference between the regimes' totals is reported as-is, signed.
/// </summary>
public static class RegimeComparator
{
    /// <summary>
    /// CASNOS enters both totals, so the difference always equals ifuTaxCts - irgTaxCts. A positive
    /// difference means the IFU side costs more.
    /// </summary>
    public static RegimeComparison Compare(long ifuTaxCts, long irgTaxCts, long casnosCts)
    {
        var ifuTotal = ifuTaxCts + casnosCts;
        var realTotal = irgTaxCts + casnosCts;
        return new RegimeComparison(
            IfuTaxCts: ifuTaxCts,
            IrgTaxCts: irgTaxCts,
            CasnosCts: casnosCts,
            IfuTotalCts: ifuTotal,
            RealTotalCts: realTotal,
            DifferenceCts: ifuTotal - realTotal);
    }
}

public readonly record struct RegimeComparison(
    long IfuTaxCts,
    long IrgTaxCts,
    long CasnosCts,
    long IfuTotalCts,
    long RealTotalCts,
    long DifferenceCts);
