/*
 * Receivables report records: one row per patient with BalanceCts, last payment, AgeDays and
 * DebtAgeBucket, plus TotalCts and a per-bucket breakdown.
 */
using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.Domain.Contracts.Reports;

public sealed record ReceivableRowDto(
    int PatientId,
    string FullName,
    string? Phone,
    long BalanceCts,
    DateTime? LastPaymentAt,
    int AgeDays,
    DebtAgeBucket Bucket);

public sealed record ReceivablesReportDto(
    IReadOnlyList<ReceivableRowDto> Rows,
    long TotalCts,
    IReadOnlyList<ReportBreakdownDto> ByBucket);
