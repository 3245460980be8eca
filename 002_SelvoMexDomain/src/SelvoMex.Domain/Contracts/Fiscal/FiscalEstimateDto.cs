/*
 * Immutable record carrying one year's fiscal estimate under a tax regime: turnover, profit, IFU
 * tax and its three parts, IRG, CASNOS, totals, their difference and an IFU threshold flag.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record FiscalEstimateDto(
    int Year,
    TaxRegime Regime,
    int ClosedMonths,
    bool HasProjection,
    long TurnoverCts,
    long ProfitCts,
    long IfuTaxCts,
    long IfuFirstCts,
    long IfuSecondCts,
    long IfuThirdCts,
    long IrgTaxCts,
    long CasnosCts,
    long IfuTotalCts,
    long RealTotalCts,
    long DifferenceCts,
    long IfuThresholdCts,
    bool IsOverIfuThreshold);
