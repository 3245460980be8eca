/*
 * Result of recording a payment: receivable id, payment ids, status, outstanding balance, and
 * nullable installment and schedule ids.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Payments;

public sealed record RecordPaymentResultDto(
    int ReceivableId,
    System.Collections.Generic.IReadOnlyList<int> PaymentIds,
    ReceivableStatus Status,
    long OutstandingBalanceCts,
    int? SettledInstallmentId,
    int? ClosedScheduleId);
