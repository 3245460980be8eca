/*
 * Request carrying a patient's payment lines; GlobalDiscountCts defaults to zero when omitted.
 */
namespace SelvoMex.Domain.Contracts.Payments;

public sealed record RecordPaymentRequest(
    int PatientId,
    System.Collections.Generic.IReadOnlyList<PaymentLineDto> Lines,
    long GlobalDiscountCts = 0);
