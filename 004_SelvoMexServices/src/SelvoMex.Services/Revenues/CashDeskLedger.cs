using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

/// <summary>
/// Point d'entrée unique de la sémantique « encaissé » du grand livre.
///
/// <para>
/// Garde : pas de <c>SaveChanges</c> — uniquement du SQL direct, qui ne touche pas au suivi
/// des entités du contexte appelant. Les sommes vont aux centimes, via <c>COALESCE(…, 0)</c>
/// côté SQL, et sont projetées par <c>SqlQuery&lt;long&gt;</c> sur la colonne nommée
/// <c>"Value"</c>.
/// </para>
/// </summary>
public static class CashDeskLedger
{
    /// <summary>
    /// Classe du verrou partagé de la caisse, pris à l'entrée des écritures qui lient des
    /// revenus à une clôture. Sans lui, deux écritures simultanées lisent chacune le total
    /// de l'autre à blanc avant d'écrire.
    /// </summary>
    private const int AdvisoryLockClassId = 7;

    /// <summary>Clé unique du verrou de caisse, sous la classe donnée.</summary>
    private const int CashDeskKey = 0;

    /// <summary>
    /// Verrouille la caisse.
    ///
    /// <para>
    /// Le verrou est <b>transactionnel</b> : relâché au COMMIT, un rollback relâche tout.
    /// </para>
    /// </summary>
    public static Task LockCashDeskAsync(SelvoMexDbContext db, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Values interpolated into ExecuteSqlAsync are sent as parameters. The lock blocks until
        // free and lasts until the transaction ends, so without an open transaction it is released
        // when the statement finishes and serialises nothing.
        return db.Database.ExecuteSqlAsync(
            $"SELECT pg_advisory_xact_lock({AdvisoryLockClassId}, {CashDeskKey})",
            cancellationToken);
    }

    /// <summary>
    /// Verrouille la ligne d'une clôture pour que les écritures croisées contre elle se
    /// sérialisent.
    ///
    /// <para>Porte sur la ligne <b>existante</b> : une clôture absente ne verrouille rien.</para>
    /// </summary>
    public static Task LockClosureAsync(SelvoMexDbContext db, int closureId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // FOR UPDATE holds the row until commit or rollback. A missing id matches no row and
        // raises no error, so callers must check that the closure exists themselves.
        return db.Database.ExecuteSqlAsync(
            $"SELECT 1 FROM \"CashClosure\" WHERE \"Id\" = {closureId} FOR UPDATE",
            cancellationToken);
    }

    /// <summary>Total en centimes des revenus non verrouillés dont la date est couverte par la clôture ouverte.</summary>
    public static Task<long> SumOpenScopeCtsAsync(SelvoMexDbContext db, DateOnly closureDate,
                                                  CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // SUM over no rows gives NULL; COALESCE turns that into 0 so the long mapping holds. The
        // "Value" alias is the column name SqlQuery<long> reads. An aggregate always returns
        // exactly one row, which SingleAsync relies on.
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM("Amount"), 0) AS "Value"
            FROM "RevenueEntry"
            WHERE "IsLocked" = false AND "EntryDate" <= {closureDate}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Somme des paiements rattachés aux revenus non verrouillés dans le périmètre.</summary>
    public static Task<long> SumOpenScopePaymentsCtsAsync(SelvoMexDbContext db, DateOnly closureDate,
                                                          CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The inner join drops entries without a payment. A payment is summed once per entry
        // linked to it, so two entries sharing a payment count it twice.
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM(p."Amount"), 0) AS "Value"
            FROM "Payment" p
            JOIN "RevenueEntry" r ON r."PaymentId" = p."Id"
            WHERE r."IsLocked" = false AND r."EntryDate" <= {closureDate}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Même lecture que <see cref="SumOpenScopeCtsAsync"/>, restreinte aux revenus rattachés à un paiement.</summary>
    public static Task<long> SumOpenScopeLinkedRevenueCtsAsync(SelvoMexDbContext db, DateOnly closureDate,
                                                               CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Same scope as the payment sum, so the two can be compared.
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM("Amount"), 0) AS "Value"
            FROM "RevenueEntry"
            WHERE "IsLocked" = false AND "EntryDate" <= {closureDate} AND "PaymentId" IS NOT NULL
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Total en centimes des revenus <b>déjà</b> verrouillés par cette clôture.</summary>
    public static Task<long> SumClosureCtsAsync(SelvoMexDbContext db, int closureId,
                                                CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Filters on CashClosureId only, not IsLocked.
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM("Amount"), 0) AS "Value"
            FROM "RevenueEntry"
            WHERE "CashClosureId" = {closureId}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Somme des paiements rattachés aux revenus déjà verrouillés par cette clôture.</summary>
    public static Task<long> SumClosurePaymentsCtsAsync(SelvoMexDbContext db, int closureId,
                                                        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM(p."Amount"), 0) AS "Value"
            FROM "Payment" p
            JOIN "RevenueEntry" r ON r."PaymentId" = p."Id"
            WHERE r."CashClosureId" = {closureId}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Même lecture que <see cref="SumClosureCtsAsync"/>, restreinte aux revenus rattachés à un paiement.</summary>
    public static Task<long> SumClosureLinkedRevenueCtsAsync(SelvoMexDbContext db, int closureId,
                                                             CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM("Amount"), 0) AS "Value"
            FROM "RevenueEntry"
            WHERE "CashClosureId" = {closureId} AND "PaymentId" IS NOT NULL
            """).SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Attache à la clôture toutes les écritures non verrouillées jusqu'à sa date, et les
    /// verrouille. Renvoie le nombre de lignes touchées.
    /// </summary>
    public static Task<int> AttachOpenScopeAsync(SelvoMexDbContext db, int closureId, DateOnly closureDate,
                                                 DateTime nowUtc, int userId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Same WHERE as SumOpenScopeCtsAsync. Amounts read earlier match the rows updated only if
        // the cash desk lock is held in the same transaction. Tracked RevenueEntry entities in db
        // keep their old values.
        return db.Database.ExecuteSqlAsync($"""
            UPDATE "RevenueEntry"
            SET "IsLocked" = true,
                "CashClosureId" = {closureId},
                "UpdatedAtUtc" = {nowUtc},
                "UpdatedByUserId" = {userId}
            WHERE "IsLocked" = false AND "EntryDate" <= {closureDate}
            """, cancellationToken);
    }

    /// <summary>
    /// Détache de la clôture toutes les écritures qu'elle verrouillait et les rend au
    /// périmètre ouvert. Renvoie le nombre de lignes touchées.
    /// </summary>
    public static Task<int> DetachClosureAsync(SelvoMexDbContext db, int closureId, DateTime nowUtc, int userId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Returns 0 when the closure holds no entries. Tracked entities are not refreshed here
        // either.
        return db.Database.ExecuteSqlAsync($"""
            UPDATE "RevenueEntry"
            SET "IsLocked" = false,
                "CashClosureId" = NULL,
                "UpdatedAtUtc" = {nowUtc},
                "UpdatedByUserId" = {userId}
            WHERE "CashClosureId" = {closureId}
            """, cancellationToken);
    }
}
