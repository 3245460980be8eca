namespace SelvoMex.Domain.Contracts.Revenues;

/// <summary>
/// What closing a fiscal year found wrong with its collected revenue (R-M06-062).
/// A closed year must be auditable with certainty: a payment the accounting ledger never saw
/// with the right amount is money taken that was never declared, and closing past it would
/// seal that in.
/// </summary>
public enum ClosureAnomalyKind
{
    /// <summary>
    /// Collected revenue in the year with no settlement line in the accounting ledger.
    /// </summary>
    OrphanPayment = 1,

    /// <summary>
    /// A payment whose ledger settlement carries a different amount — the year's figures would
    /// not be true.
    /// </summary>
    AmountMismatch = 2
}
