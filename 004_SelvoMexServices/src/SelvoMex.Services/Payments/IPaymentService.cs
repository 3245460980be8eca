using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.Services.Payments;

/// <summary>
/// Public facade for M06 — payments, receivables and payment schedules. One
/// instance per request scope. Restricted roles are refused
/// (<see cref="PaymentOperationStatus.Forbidden"/>); the UI simply does not
/// expose the menu to them.
/// </summary>
public interface IPaymentService
{
	// --- Receivable ---

	/// <summary>
	/// A patient's receivable, optionally restricted to an invoice-date period.
	/// <see cref="PaymentOperationStatus.NotFound"/> if the patient is not visible
	/// to the tenant.
	/// </summary>
	Task<PaymentOperationResult<PatientReceivableDto>> GetPatientReceivableAsync(
		int patientId,
		DateOnly? fromDate,
		DateOnly? toDate,
		CancellationToken cancellationToken = default);

	// --- Payments ---

	/// <summary>
	/// Record a payment (and optionally a discount). <c>request.PaymentMode</c>
	/// defaults to <c>direct</c>; an OR / arbitrated receivable never accepts one
	/// (<see cref="PaymentErrorCodes.DiscountForbidden"/>). When the amount brings
	/// the balance to zero the receivable switches to <c>settled</c>.
	/// </summary>
	Task<PaymentOperationResult<RecordPaymentResultDto>> RecordPaymentAsync(
		RecordPaymentRequest request,
		PaymentActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Reverse a payment — it leaves the balance and the ledger but stays
	/// visible, flagged reversed. The caller is not told which gate refused, to
	/// avoid an enumeration of PAY-04/PAY-06 (RG-08-11).
	/// </summary>
	Task<PaymentOperationResult<RecordPaymentResultDto>> ReversePaymentAsync(
		int paymentId,
		PaymentActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Terminal write-off of whatever remains on a <c>partial</c> / <c>withSchedule</c> receivable.</summary>
	Task<PaymentOperationResult<ReceivableSummaryDto>> WriteOffAsync(
		int patientId,
		PaymentActionContext context,
		CancellationToken cancellationToken = default);

	// --- Schedules ---

	/// <summary>
	/// Open an ongoing schedule (PAY-10). The instalments must sum to the
	/// remaining balance within 0.01 (<see cref="PaymentErrorCodes.ScheduleTotalMismatch"/>)
	/// and strictly increase (<see cref="PaymentErrorCodes.ScheduleDatesInvalid"/>).
	/// </summary>
	Task<PaymentOperationResult<PaymentScheduleDto>> CreateScheduleAsync(
		CreateScheduleRequest request,
		PaymentActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Close the patient's schedule as <c>settled</c>. By the PAY-10 invariant
	/// this can only happen with a balance of zero.
	/// </summary>
	Task<PaymentOperationResult> CloseScheduleAsync(
		int patientId,
		PaymentActionContext context,
		CancellationToken cancellationToken = default);

	// --- Debtors ---

	/// <summary>Active debtors, filterable by age bucket and by name / file code.</summary>
	Task<DebtorListDto> GetDebtorsAsync(
		DebtAgeBucket? bucket,
		string? search,
		CancellationToken cancellationToken = default);
}
