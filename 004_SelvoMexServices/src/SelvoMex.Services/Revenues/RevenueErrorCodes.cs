namespace SelvoMex.Services.Revenues;

/// <summary>
/// Stable codes returned by M07 revenue / closure services.
/// PRD table: <c>PRD/20-Erreurs-et-messages.md</c>.
/// </summary>
public static class RevenueErrorCodes
{
	/// <summary>Subtotal − counted amount exceeds the admin allowance (RVN-12). Informative in the preview, blocking at confirmation.</summary>
	public const string ReconciliationVariance = "ERR-M07-01";

	/// <summary>A live closure already exists for this date, the confirmation was refused (RVN-06).</summary>
	public const string DayAlreadyClosed = "ERR-M07-02";

	/// <summary>Manual entry validation: subcategory required, label empty, amount ≤ 0.</summary>
	public const string ManualEntryInvalid = "ERR-M07-03";

	/// <summary>Write forbidden: the day (RVN-03 / PAY-08) or the month (VALIDATION_JOURNEE) carries a live closure.</summary>
	public const string PeriodClosed = "ERR-M07-04";

	/// <summary>Reversal forbidden: another role, an automatic revenue, or an already reversed line.</summary>
	public const string ReversalForbidden = "ERR-M07-05";

	/// <summary>Reversal of an automatic revenue is forbidden, it belongs to the payment (PAY-04).</summary>
	public const string ReversalBelongsToPayment = "ERR-M07-06";

	/// <summary>The fiscal period of the closure date is locked (VALIDATION_JOURNEE, <see cref="PeriodClosed"/>).</summary>
	public const string FiscalPeriodLocked = "ERR-M07-07";

	/// <summary>The closure date is after today in the clinic's timezone.</summary>
	public const string ClosureDateInFuture = "ERR-M07-08";

	/// <summary>The closure is already reversed, no need to reverse it again.</summary>
	public const string ClosureAlreadyReversed = "ERR-M07-09";

	/// <summary>The revenue line is already reversed, no need to reverse it again.</summary>
	public const string EntryAlreadyReversed = "ERR-M07-10";

	/// <summary>A reversal line cannot itself be reversed (PAY-04 tells invoice cancellations, no stacking reversals).</summary>
	public const string ReversalOfReversal = "ERR-M07-11";
}
