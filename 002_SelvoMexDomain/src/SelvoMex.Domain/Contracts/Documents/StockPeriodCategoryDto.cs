/*
 * Immutable record carrying one expense category's label, amount and line count.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record StockPeriodCategoryDto(LocalizedLabel Label, long AmountCts, int LineCount);
