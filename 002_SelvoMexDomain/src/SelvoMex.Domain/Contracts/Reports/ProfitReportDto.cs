/*
 * Profit report: a list of buckets plus overall RevenueCts and ExpenseCts totals.
 */
namespace SelvoMex.Domain.Contracts.Reports;

public sealed record ProfitReportDto(
    IReadOnlyList<ProfitBucketDto> Buckets,
    long RevenueCts,
    long ExpenseCts);
