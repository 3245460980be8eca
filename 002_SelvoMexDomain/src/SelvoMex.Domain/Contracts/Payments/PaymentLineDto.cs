/*
 * Immutable record pairing one payment amount, held as a long, with its payment method.
 */
namespace SelvoMex.Domain.Contracts.Payments;

public sealed record PaymentLineDto(long AmountCts, SelvoMex.Domain.Enums.PaymentMethod Method);
