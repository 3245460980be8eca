using SelvoMex.Domain.Enums;
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Full journal des recettes for a given month: all lines + footer totals.
/// </summary>
/// <param name="Year">Target year.</param>
/// <param name="Month">Target month.</param>
/// <param name="IsLocked">Whether the month is FIN-LOCK'd.</param>
/// <param name="IsClosable">Whether the month can be locked.</param>
/// <param name="Rows">Revenue lines ascending by date then by ticket number.</param>
/// <param name="MethodTotals">Totals per payment method (footer group).</param>
/// <param name="TotalCts">Grand total in centimes MAD.</param>
public sealed record FiscalRevenueJournalDto(
    int Year,
    int Month,
    bool IsLocked,
    bool IsClosable,
    IReadOnlyList<FiscalRevenueRowDto> Rows,
    IReadOnlyList<FiscalMethodTotalDto> MethodTotals,
    long TotalCts);
