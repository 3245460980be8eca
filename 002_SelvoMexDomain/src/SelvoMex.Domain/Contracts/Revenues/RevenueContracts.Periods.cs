namespace SelvoMex.Domain.Contracts.Revenues;

/// <summary>
/// Full-day revenue view: entries, period totals, per-practitioner split, and the day's
/// closure row (null when the day is not yet closed).
/// </summary>
/// <param name="Entries">The day's entries.</param>
/// <param name="TotalCts">Sum of the day's entries.</param>
/// <param name="ByMethod">Totals per payment method for the day.</param>
/// <param name="ByPractitioner">Per-practitioner entry totals.</param>
/// <param name="Closure">The closure snapshot, or null while the day stays open.</param>
public sealed record RevenueDayDto(
    DateOnly Date,
    IReadOnlyList<RevenueEntryDto> Entries,
    long TotalCts,
    IReadOnlyList<MethodTotalDto> ByMethod,
    IReadOnlyList<PractitionerTotalDto> ByPractitioner,
    CashClosureDto? Closure);

/// <summary>
/// One row of the month grid: the day's entry line count, cash total, and whether the day
/// is closed.
/// </summary>
/// <param name="IsClosed">True when a closure snapshot exists for this date.</param>
public sealed record RevenueMonthDayDto(
    DateOnly Date,
    int LineCount,
    long TotalCts,
    bool IsClosed);

/// <summary>
/// Month view: one <see cref="RevenueMonthDayDto"/> per day, grand totals + per-method +
/// per-practitioner breakdowns, plus whether the month is fiscally locked.
/// </summary>
/// <param name="TotalCts">Sum across the whole month.</param>
/// <param name="IsFiscallyLocked">True when the month is past its fiscal edit window.</param>
public sealed record RevenueMonthDto(
    int Year,
    int Month,
    IReadOnlyList<RevenueMonthDayDto> Days,
    long TotalCts,
    IReadOnlyList<MethodTotalDto> ByMethod,
    IReadOnlyList<PractitionerTotalDto> ByPractitioner,
    bool IsFiscallyLocked);

/// <summary>One row of the open-days block — a day with entries but no snapshot yet.</summary>
public sealed record OpenDayDto(
    DateOnly Date,
    int LineCount,
    long TotalCts);

/// <summary>
/// One payment anomaly found at cash closure.
/// </summary>
/// <param name="RevenueEntryId">The entry it points at, or null when there is no entry.</param>
public sealed record ClosureAnomalyDto(
    ClosureAnomalyKind Kind,
    int? RevenueEntryId,
    int PaymentId,
    DateOnly Date,
    string Label,
    long ExpectedCts,
    long ActualCts);
