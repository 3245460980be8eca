namespace SelvoMex.Domain.Contracts.Payments;

/// <summary>
/// One payment row. The amount is a whole number held in a long rather than a floating-point type,
/// so sums never round. Nullable links are null when the row has no such link.
/// </summary>
public sealed record PaymentRowDto(
    int Id,
    DateTime PaidAt,
    long AmountCts,
    SelvoMex.Domain.Enums.PaymentMethod Method,
    int? ReversalOfPaymentId,
    bool IsReversed,
    int? DocumentId);

/// <summary>One outstanding patient in the accounts-receivable report.</summary>
/// <param name="Phone">Normalised 11-digit IR mobile string (e.g. "09121234567") or
/// empty string when the patient has no recognised mobile number.</param>
public sealed record DebtorRowDto(
    int PatientId,
    string FullName,
    long OutstandingBalanceCts,
    int AgeDays,
    DebtAgeBucket Bucket,
    DateTime? LastPaymentAt,
    bool HasActiveSchedule,
    string Phone = "");

/// <summary>
/// The record does not check that TotalOutstandingCts equals the sum of the Items balances. Whoever
/// builds it must keep the two consistent.
/// </summary>
public sealed record DebtorListDto(
    System.Collections.Generic.IReadOnlyList<DebtorRowDto> Items,
    long TotalOutstandingCts);

/// <summary>One instalment row inside a <see cref="PaymentScheduleDto"/>.</summary>
public sealed record InstallmentRowDto(
    int Id,
    DateOnly DueDate,
    long AmountCts,
    InstallmentState State);

/// <summary>
/// Minimal read DTO for a patient's payment schedule, including its installment rows.
/// </summary>
public sealed record PaymentScheduleDto(
    int Id,
    string Notes,
    System.Collections.Generic.IReadOnlyList<InstallmentRowDto> Installments);

/// <summary>One draft installment row passed to schedule-create/replace commands.</summary>
public sealed record InstallmentDraftDto(DateOnly DueDate, long AmountCts);
