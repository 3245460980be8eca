/*
 * Per-plan billed, paid and remaining amounts, held as long integers.
 */
namespace SelvoMex.Domain.Contracts.Payments;

public sealed record TreatmentPlanBalanceDto(
    int TreatmentPlanId,
    string Label,
    long BilledCts,
    long PaidCts,
    long RemainingCts);
