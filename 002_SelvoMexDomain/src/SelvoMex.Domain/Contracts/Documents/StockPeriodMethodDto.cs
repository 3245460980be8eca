/*
 * Immutable record giving one payment method's revenue amount and line count.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record StockPeriodMethodDto(PaymentMethod Method, long AmountCts, int LineCount);
