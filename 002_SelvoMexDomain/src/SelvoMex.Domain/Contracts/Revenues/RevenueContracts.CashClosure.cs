using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Revenues;

/// <summary>
/// What a cash closure would record if run right now. Read-only —
/// nothing is persisted until <see cref="CloseCashRequest"/> is submitted.
/// <c>Audit.md §3.4.3</c>.
/// </summary>
/// <param name="ClosureDate">The day being previewed.</param>
/// <param name="AlreadyClosed"><c>true</c> once a <c>CashClosure</c>
/// row exists for this day.</param>
/// <param name="LineCount">Number of payment lines the close would
/// record (zero-amount lines excluded — they are not cash).</param>
/// <param name="TotalCts">Sum of those lines.</param>
/// <param name="PriorDayLineCount">Lines posted the day before this
/// one, to give the operator a sanity baseline.</param>
/// <param name="PriorDayTotalCts">Sum of the prior day's lines.</param>
/// <param name="EarliestEntryDate">
/// Date of the oldest day with payment lines that <em>no
/// <c>CashClosure</c> row exists for</em>. Lets the UI flag a
/// "skipped day" scenario where, e.g., a clinic was closed on
/// Monday but no payments that day rendered the gap visible
/// until Wednesday's close run. <see langword="null"/> when no
/// uncovered day has any recorded payment.
/// </param>
/// <param name="PaymentsTotalCts">Cash actually received that day
/// (sum of <c>PatientPayment.AmountCts</c>) — what the drawer holds.</param>
/// <param name="LinkedRevenueTotalCts">Service revenue attributed
/// to that day (sum of linked <c>Revenue.AmountCts</c>).</param>
/// <param name="VarianceCts">
/// <paramref name="PaymentsTotalCts"/> <c>−</c>
/// <paramref name="LinkedRevenueTotalCts"/>. Non-zero is not always
/// an error — prepayments, refunds and non-linked cash all make it
/// honestly non-zero — but a <em>blindly</em> closed drawer hides
/// it entirely, which is the gap §3.4.3 names.
/// </param>
/// <param name="Anomalies">Soft warnings for the operator — never a
/// hard stop.</param>
/// <param name="ByMethod">Day total broken down by payment method.</param>
/// <param name="ByPractitioner">Day total broken down by practitioner
/// (manual entries are carried under a synthetic
/// <c>"(manual)"</c> bucket so the breakdown still reconciles).</param>
/// <param name="ManualEntries">Lines with no session or patient
/// payment behind them — each one already a candidate anomaly, but
/// also part of the total if the close proceeds.</param>
public sealed record ClosurePreviewDto(
    DateOnly ClosureDate,
    bool AlreadyClosed,
    int LineCount,
    long TotalCts,
    int PriorDayLineCount,
    long PriorDayTotalCts,
    DateOnly? EarliestEntryDate,
    long PaymentsTotalCts,
    long LinkedRevenueTotalCts,
    long VarianceCts,
    IReadOnlyList<ClosureAnomalyDto> Anomalies,
    IReadOnlyList<MethodTotalDto> ByMethod,
    IReadOnlyList<PractitionerTotalDto> ByPractitioner,
    IReadOnlyList<RevenueEntryDto> ManualEntries);

/// <summary>Caixa do óbvio: <paramref name="Label"/> + <paramref name="AmountCts"/>
/// + <paramref name="Method"/> only. <paramref name="PatientId"/> is optional
/// (walk-in entries pass null).</summary>
public sealed record AddManualEntryRequest(
    string Label,
    long AmountCts,
    PaymentMethod Method,
    int? PatientId);

/// <summary>
/// Operator-confirmed close. Effective <c>ClosedByUserName</c> is the
/// authenticated user (resolved server-side from the JWT — never
/// trusted from the browser body, per §2.3.1's server-as-authority
/// rule).
/// </summary>
/// <param name="ClosureDate">The day to close.</param>
/// <param name="Notes">Optional operator note (≤ 500 chars).</param>
public sealed record CloseCashRequest(
    DateOnly ClosureDate,
    string? Notes);

/// <summary>What actually got recorded — totals reflect the snapshot,
/// not a live join over the day's lines.</summary>
/// <param name="CashClosureId">Identifier of the (new or updated)
/// closure row.</param>
/// <param name="ClosureDate">The closed day.</param>
/// <param name="TotalAmountCts">Snapshot total at close time.</param>
/// <param name="LineCount">Snapshot line count at close time.</param>
public sealed record CloseCashResultDto(
    int CashClosureId,
    DateOnly ClosureDate,
    long TotalAmountCts,
    int LineCount);
