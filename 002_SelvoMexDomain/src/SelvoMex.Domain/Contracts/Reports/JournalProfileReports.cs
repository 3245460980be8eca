using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Stock usage report: per-item in/out consumption + current stock level
/// + threshold breach flag.
/// </summary>
public sealed record StockUsageRowDto(
    int    StockItemId,
    string Name,
    string Unit,
    double InQuantity,
    double OutQuantity,
    double CurrentQuantity,
    double AlertThreshold,
    long   OutValuationCts,
    bool   IsBelowThreshold);

/// <summary>
/// Wraps the stock rows with report-level totals. Record equality compares Rows by reference, so
/// two reports holding equal rows in different lists are not equal.
/// </summary>
public sealed record StockUsageReportDto(
    IReadOnlyList<StockUsageRowDto> Rows,
    long TotalValuationCts,
    int  BelowThresholdCount);

/// <summary>
/// New-patient cohort histogram. One bucket per date range.
/// </summary>
public sealed record NewPatientsBucketDto(
    DateOnly From,
    DateOnly To,
    int      Total,
    int      MaleCount,
    int      FemaleCount,
    int      ChildCount);

/// <summary>
/// Holds the buckets plus Total and PreviousTotal as separate values. Same caveat: equality checks
/// the Buckets list reference, not its contents.
/// </summary>
public sealed record NewPatientsReportDto(
    IReadOnlyList<NewPatientsBucketDto> Buckets,
    int Total,
    int PreviousTotal);

/// <summary>
/// Per-category billed total + count over a date range. Lightweight
/// distillation of "what kinds of acts are we doing this period".
/// </summary>
public sealed record ActMixRowDto(
    ActCategory Category,
    int  Count,
    long BilledCts);
