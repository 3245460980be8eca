/*
 * Bundles a patient's receivable summary, per-plan balances and payments with an optional schedule
 * and proposed installment.
 */
namespace SelvoMex.Domain.Contracts.Payments;

public sealed record PatientReceivableDto(
    ReceivableSummaryDto Summary,
    IReadOnlyList<TreatmentPlanBalanceDto> PlanBalances,
    PaymentScheduleDto? Schedule,
    IReadOnlyList<PaymentRowDto> Payments,
    InstallmentRowDto? ProposedInstallment);
