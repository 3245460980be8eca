/*
 * Immutable records for a patient's debtor statement: the unsettled acts with their localized
 * labels, the total due, an optional last payment time, installments and the issue date.
 */
using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record DebtorStatementDocumentDto(
    int PatientId,
    DocumentPatientDto Patient,
    IReadOnlyList<DebtorStatementActDto> UnsettledActs,
    long TotalDueCts,
    DateTime? LastPaymentAt,
    IReadOnlyList<DebtorStatementInstallmentDto> Installments,
    DateOnly IssuedOn);

public sealed record DebtorStatementActDto(
    DateOnly Date,
    LocalizedLabel Label,
    long AmountCts);

/// <summary>
/// Each installment pairs a due date and amount with its InstallmentState.
/// </summary>
public sealed record DebtorStatementInstallmentDto(
    DateOnly DueDate,
    long AmountCts,
    InstallmentState State);
