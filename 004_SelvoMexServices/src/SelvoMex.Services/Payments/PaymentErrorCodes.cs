namespace SelvoMex.Services.Payments;

/// <summary>
/// Stable codes returned by M06 payment services (PRD/20-Erreurs-et-messages.md).
/// </summary>
public static class PaymentErrorCodes
{
	/// <summary>A payment amount (or a discount) is not strictly positive.</summary>
	public const string AmountNotPositive = "ERR-M06-01";

	/// <summary>A payment would overpay the remaining balance (PAY-01).</summary>
	public const string AmountExceedsBalance = "ERR-M06-02";

	/// <summary>A discount was attached to an OR or arbitrated receivable (PAY-03, §9.5).</summary>
	public const string DiscountForbidden = "ERR-M06-03";

	/// <summary>A discount exceeds the amount to be paid after preceding payments (PAY-03).</summary>
	public const string DiscountExceedsDue = "ERR-M06-04";

	/// <summary>Opening a schedule while one is already active (PAY-05).</summary>
	public const string ScheduleAlreadyActive = "ERR-M06-05";

	/// <summary>Schedule instalments do not sum to the remaining balance (PAY-10).</summary>
	public const string ScheduleTotalMismatch = "ERR-M06-06";

	/// <summary>Schedule instalment dates are not strictly increasing (PAY-10).</summary>
	public const string ScheduleDatesInvalid = "ERR-M06-07";

	/// <summary>The payment belongs to another tenant or is not reversible (PAY-04).</summary>
	public const string ReversalForbidden = "ERR-M06-08";

	/// <summary>The payment was already reversed.</summary>
	public const string AlreadyReversed = "ERR-M06-09";

	/// <summary>The receivable was already written off.</summary>
	public const string WrittenOff = "ERR-M06-11";

	/// <summary>A write-off leaves a positive amount still due, forbidden since 0044 (PAY-12).</summary>
	public const string ReversalNotReversible = "ERR-M06-12";
}
