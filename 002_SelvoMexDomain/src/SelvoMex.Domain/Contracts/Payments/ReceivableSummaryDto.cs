/*
 * Immutable record giving a receivable's status and its billed, paid, written-off and outstanding
 * amounts, with a nullable receivable id.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Payments;

public sealed record ReceivableSummaryDto(
    int? ReceivableId,
    ReceivableStatus Status,
    long TotalBilledCts,
    long TotalPaidCts,
    long WrittenOffAmountCts,
    long OutstandingBalanceCts);
