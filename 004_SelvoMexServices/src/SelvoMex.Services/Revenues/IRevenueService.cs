using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Revenues;

/// <summary>
/// Public facade for M07 — revenues and cashbox closures. One instance per
/// request scope; tenant from <c>FILTER.clinic_id</c>.
/// </summary>
public interface IRevenueService
{
	// --- Reports ---

	/// <summary>
	/// RVN-04 daily report. Excludes <c>reversed</c> revenues. Empty-day rows
	/// still carry every breakdown, so the UI can show zeros consistently.
	/// </summary>
	Task<RevenueDayDto> GetDayAsync(
		DateOnly day,
		CancellationToken cancellationToken = default);

	/// <summary>RVN-04 monthly report. <paramref name="year"/> must lie in 2020..2100 and <paramref name="month"/> in 1..12.</summary>
	Task<RevenueOperationResult<RevenueMonthDto>> GetMonthAsync(
		int year,
		int month,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Days with activity not yet reconciled by a closure — dates in
	/// <c>[today − 30 ; today]</c> that have at least one non-reversed revenue
	/// line (auto or manual) and no live closure. Newest first.
	/// </summary>
	Task<IReadOnlyList<OpenDayDto>> GetOpenDaysAsync(
		CancellationToken cancellationToken = default);

	// --- Cashbox closure ---

	/// <summary>RVN-10/11/12 before showing the confirmation: expected total, payment modes, accepted variance, computed status.</summary>
	Task<RevenueOperationResult<ClosurePreviewDto>> PreviewClosureAsync(
		DateOnly closureDate,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Insert a <c>closures</c> row plus one line in
	/// <see cref="AuditEntryTable.Closures"/>. On collision with the partial
	/// unique index (active days only — reversible), the service refreshes the
	/// preview and returns
	/// <see cref="RevenueOperationStatus.Conflict"/> with
	/// <c>ERR-M07-02</c>.
	/// </summary>
	Task<RevenueOperationResult<CloseCashResultDto>> CloseCashAsync(
		CloseCashRequest request,
		RevenueActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reversal admin / super admin. An already reversed closure is refused.
	/// Sets <c>Status = Reversed</c>, <c>ReversedAt</c>,
	/// <c>ReversedBy</c> and <c>ReversalReason</c> in one transaction. The
	/// day's earlier failed suggestions intentionally stay untouched (PRD
	/// prescribes keeping historical rows).
	/// </summary>
	Task<RevenueOperationResult> ReverseClosureAsync(
		int closureId,
		RevenueActionContext context,
		CancellationToken cancellationToken = default);

	// --- Manual entries ---

	/// <summary>
	/// Insert a manual <c>revenues</c> row (<see cref="RevenueOrigin.Manual"/>,
	/// <see cref="RevenueChannel.Manual"/>). Refused
	/// (<c>ERR-M07-04</c>) when the revenue date's day or month carries a
	/// live closure (RVN-03 / PAY-08 / VALIDATION_JOURNEE).
	/// </summary>
	Task<RevenueOperationResult<RevenueEntryDto>> AddManualEntryAsync(
		AddManualEntryRequest request,
		RevenueActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reverse a revenue line: set <see cref="Revenue.IsReversed"/> and
	/// <see cref="Revenue.ReversedAt"/> in one transaction, log one UPDATE
	/// entry. Only manual entries may be reversed. Refused (<c>ERR-M07-05</c>)
	/// when the day or month carries a live closure.
	/// </summary>
	Task<RevenueOperationResult<RevenueEntryDto>> ReverseManualEntryAsync(
		int entryId,
		RevenueActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Recreate the revenue row of a payment that has none (a revenue switch
	/// failed past the payment transaction, since 0042 atomic). SPF
	/// only — the year carries the PAY-08 closure guard the normal path lacks.
	/// Returns the repaired revenue; nothing for a reversed payment.
	/// </summary>
	Task<RevenueOperationResult<RevenueEntryDto>> RepairOrphanPaymentAsync(
		int paymentId,
		RevenueActionContext context,
		CancellationToken cancellationToken = default);
}
