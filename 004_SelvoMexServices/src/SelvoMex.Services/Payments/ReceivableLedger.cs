using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Payments;

/// <summary>
/// The patient receivable ledger over integer-cents money. It sums a patient's
/// billed acts (<c>PerformedAct.Fee</c>) and payments (<c>Payment.Amount</c>), and
/// recomputes the cached <see cref="Receivable"/> row's <c>OutstandingBalance</c>
/// and <c>Status</c> from those sums and the row's <c>WrittenOffAmount</c>.
/// <para>
/// <c>OutstandingBalance</c> is recomputed, never incrementally patched, so it
/// cannot drift from the underlying rows.
/// </para>
/// </summary>
public static class ReceivableLedger
{
    /// <summary>
    /// The conversion factor between a dinar <c>decimal</c> amount and integer cents
    /// (<see cref="ToCts"/> / <see cref="FromCts"/>).
    /// </summary>
    private const decimal CentimesPerDinar = 100m;

    /// <summary>
    /// Takes the per-patient row lock (<c>SELECT 1 FROM "Receivable" WHERE
    /// "PatientId" = {0} FOR UPDATE</c>) before the caller reads and recomputes the
    /// cache, serialising concurrent recomputes against the same patient's
    /// <c>OutstandingBalance</c>. This method itself never writes.
    /// </summary>
    /// <remarks>
    /// When the patient has no <c>Receivable</c> row yet, <c>FOR UPDATE</c> locks
    /// zero rows.
    /// </remarks>
    public static Task LockAsync(SelvoMexDbContext db, int patientId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The interpolated string turns {patientId} into a query parameter rather than spliced
        // text. A FOR UPDATE lock is held only until the enclosing transaction ends, so it
        // serialises recomputes only while the caller keeps a transaction open across the read and
        // the save.
        return db.Database.ExecuteSqlAsync(
            $"""
             SELECT 1 FROM "Receivable" WHERE "PatientId" = {patientId} FOR UPDATE
             """, cancellationToken);
    }

    /// <summary>
    /// SUM(<c>PerformedAct.Fee</c>) over every act of every consultation of
    /// <paramref name="patientId"/> — the debit side of the ledger, in integer
    /// cents.
    /// </summary>
    public static Task<long> SumBilledCtsAsync(SelvoMexDbContext db, int patientId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // SUM over no rows is NULL, and COALESCE makes it 0, so SingleAsync always gets exactly
        // one row. The alias "Value" is the column name SqlQuery<long> reads a scalar from.
        return db.Database.SqlQuery<long>($"""
             SELECT COALESCE(SUM(pa."Fee"), 0) AS "Value"
             FROM "PerformedAct" pa
             JOIN "Consultation" c ON c."Id" = pa."ConsultationId"
             WHERE c."PatientId" = {patientId}
             """).SingleAsync(cancellationToken);
    }

    /// <summary>
    /// SUM(<c>Payment.Amount</c>) over <paramref name="patientId"/>'s payments —
    /// the credit side of the ledger; 0 when the patient has no payments.
    /// </summary>
    public static Task<long> SumPaidCtsAsync(SelvoMexDbContext db, int patientId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Database.SqlQuery<long>($"""
             SELECT COALESCE(SUM("Amount"), 0) AS "Value"
             FROM "Payment"
             WHERE "PatientId" = {patientId}
             """).SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Recomputes <c>Receivable.OutstandingBalance</c> and <c>Status</c> for
    /// <paramref name="patientId"/> from the current billed, paid and written-off
    /// amounts, returning the tracked row.
    /// </summary>
    /// <remarks>
    /// <para>OutstandingBalance = SUM(PerformedAct.Fee) − SUM(Payment.Amount) −
    /// Receivable.WrittenOffAmount.</para>
    /// <para>Status transitions go through <see cref="NextStatus"/>.</para>
    /// <para>No <c>Receivable</c> row is created while nothing has been billed
    /// for the patient.</para>
    /// </remarks>
    /// <returns>The <see cref="Receivable"/> row (tracked, not yet saved — the
    /// caller's <c>SaveChangesAsync</c> completes the commit), or <c>null</c> when
    /// the patient has no row and nothing has been billed.</returns>
    public static async Task<Receivable?> RecomputeAsync(
        SelvoMexDbContext db,
        IClock clock,
        int patientId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);

        // Example: billed 12 500 cents, paid 4 000 cents and a written-off 10.00 give an
        // outstanding balance of 12 500 − 4 000 − 1 000 = 7 500 cents, stored as 75.00.
        long billedCts = await SumBilledCtsAsync(db, patientId, cancellationToken);
        long paidCts = await SumPaidCtsAsync(db, patientId, cancellationToken);

        Receivable? row = await db.Receivables
            .FirstOrDefaultAsync(r => r.PatientId == patientId, cancellationToken);

        if (row is null)
        {
            // A patient with payments but no billed acts also gets no row here, so paid-only
            // patients have no cached balance.
            if (billedCts == 0)
            {
                // No debt has ever been recorded — nothing to cache against yet.
                return null;
            }

            // The row is only added to the context here; the caller's SaveChangesAsync inserts it
            // together with the computed balance.
            row = new Receivable
            {
                PatientId = patientId,
                Status = ReceivableStatus.Unpaid,
                CreatedAtUtc = clock.UtcNow,
            };
            db.Receivables.Add(row);
        }

        // WrittenOffAmount is a decimal, so it is rounded to cents before the subtraction to keep
        // the whole formula in integer cents. For example, 12.345 becomes 1 235.
        long writtenOffCts = ToCts(row.WrittenOffAmount);
        // This can go negative when payments plus write-offs exceed what was billed. NextStatus
        // treats any value up to 0 as nothing owed.
        long outstandingCts = billedCts - paidCts - writtenOffCts;
        row.OutstandingBalance = FromCts(outstandingCts);
        // The previous status is passed in so that a Settled row keeps its own rule instead of
        // being recomputed as Paid.
        row.Status = NextStatus(row.Status, outstandingCts, billedCts);
        row.UpdatedAtUtc = clock.UtcNow;

        return row;
    }

    /// <summary>
    /// The next receivable status. A <see cref="ReceivableStatus.Settled"/>
    /// receivable stays settled while nothing is owed and reverts to
    /// <see cref="ReceivableStatus.Unpaid"/> once a balance reappears. Otherwise a
    /// balance of zero or less is <see cref="ReceivableStatus.Paid"/>, a balance
    /// at least the billed total is <see cref="ReceivableStatus.Unpaid"/>, and
    /// anything in between is <see cref="ReceivableStatus.Partial"/>.
    /// </summary>
    public static ReceivableStatus NextStatus(ReceivableStatus current, long outstandingCts, long billedCts)
    {
        if (current == ReceivableStatus.Settled)
        {
            return outstandingCts <= 0 ? ReceivableStatus.Settled : ReceivableStatus.Unpaid;
        }

        // With billed 10 000: outstanding 0 or −200 is Paid, 10 000 is Unpaid, and 3 000 is
        // Partial.
        return outstandingCts <= 0
            ? ReceivableStatus.Paid
            : outstandingCts >= billedCts ? ReceivableStatus.Unpaid : ReceivableStatus.Partial;
    }

    /// <summary>
    /// Rounds a dinar <c>decimal</c> amount onto integer cents, with
    /// <c>MidpointRounding.AwayFromZero</c> so a half-cent always rounds away from
    /// zero.
    /// </summary>
    public static long ToCts(this decimal amount) =>
        (long)Math.Round(amount * CentimesPerDinar, MidpointRounding.AwayFromZero);

    /// <summary>The exact dinar value of an integer-cents amount.</summary>
    public static decimal FromCts(this long centimes) => centimes / CentimesPerDinar;
}
