namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Aggregated totals for a single expense category within a period.
/// </summary>
/// <param name="CategoryId">ExpenseCategory primary key.</param>
/// <param name="LabelFr">Category FR label.</param>
/// <param name="LabelAr">Category AR label.</param>
/// <param name="AmountTtcCts">Total TTC amount in centimes MAD.</param>
/// <param name="LineCount">Number of expense entries aggregated.</param>
public sealed record FiscalCategoryTotalDto(
    int CategoryId,
    string LabelFr,
    string LabelAr,
    long AmountTtcCts,
    int LineCount);
