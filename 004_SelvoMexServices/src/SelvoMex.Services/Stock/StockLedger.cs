/*
 * Runs parameterised PostgreSQL statements for the stock and revenue services through EF Core on a
 * SelvoMexDbContext. Two lock helpers take locks that last until the surrounding transaction ends,
 * so callers must have a transaction open before calling them and before the reads and writes they
 * protect. The query helpers map aggregate rows by column alias onto the StockValuation and
 * RevenueMethodTotal records or onto a scalar.
 */
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Zapytania SQL magazynu i przychodów — wyłącznie sparametryzowane.
/// </summary>
public static class StockLedger
{
    /// <summary>
    /// Klasa advisory-locków BIGINT magazynu.
    /// </summary>
    private const int AdvisoryLockClassId = 10;

    /// <summary>Klucz advisory-locka całego inwentarza.</summary>
    private const int StockTakeLockKey = 0;

    /// <summary>
    /// Lock całego inwentarza (advisory lock zwalniany z końcem transakcji).
    /// </summary>
    public static Task LockStockTakeAsync(SelvoMexDbContext db, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The interpolation holes become SQL parameters. This uses the two-integer form of the
        // advisory lock, with class 10 and key 0, and waits until the lock is free.
        return db.Database.ExecuteSqlAsync(
            $"SELECT pg_advisory_xact_lock({AdvisoryLockClassId}, {StockTakeLockKey})", cancellationToken);
    }

    public static Task LockItemAsync(SelvoMexDbContext db, int stockItemId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // FOR UPDATE locks the item's row until the transaction ends. An Id that matches no row
        // locks nothing and raises no error.
        return db.Database.ExecuteSqlAsync(
            $"SELECT 1 FROM \"StockItem\" WHERE \"Id\" = {stockItemId} FOR UPDATE",
            cancellationToken);
    }

    public static async Task<StockValuation> SumValuationAsync(SelvoMexDbContext db, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Each line is rounded before summing; for example, quantity 3 at cost 150 gives 450.
        // COALESCE turns an empty sum into 0.
        const string Sql = """
            SELECT
                COALESCE(SUM(round("Quantity" * "UnitCost")) FILTER (WHERE "UnitCost" IS NOT NULL), 0)::bigint
                    AS "ValuationCts",
                COUNT(*) FILTER (WHERE "UnitCost" IS NULL)  AS "UnvaluedCount",
                COUNT(*)                                    AS "ActiveCount"
            FROM "StockItem"
            WHERE "IsActive"
            """;
        // An aggregate without GROUP BY always yields exactly one row, so SingleAsync cannot see
        // zero rows.
        return await db.Database.SqlQueryRaw<StockValuation>(Sql).SingleAsync(cancellationToken);
    }

    /// <summary>Suma przychodów w zakresie dat (włącznie).</summary>
    public static async Task<long> SumRevenueAsync(SelvoMexDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // A scalar SqlQueryRaw reads the column aliased "Value". Both dates are inclusive, and
        // from later than to gives 0.
        return await db.Database.SqlQueryRaw<long>(
            "SELECT COALESCE(SUM(\"Amount\"), 0) AS \"Value\"\n" +
            "FROM \"RevenueEntry\"\n" +
            "WHERE \"EntryDate\" >= {0} AND \"EntryDate\" <= {1}", from, to).SingleAsync(cancellationToken);
    }

    /// <summary>Przychody zsumowane per metoda płatności.</summary>
    public static async Task<IReadOnlyList<RevenueMethodTotal>> SumRevenueByMethodAsync(
        SelvoMexDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        const string Sql = """
            SELECT
                "Method"                        AS "Method",
                COALESCE(SUM("Amount"), 0)      AS "AmountCts",
                COUNT(*)                        AS "LineCount"
            FROM "RevenueEntry"
            WHERE "EntryDate" >= {0} AND "EntryDate" <= {1}
            GROUP BY "Method"
            ORDER BY COALESCE(SUM("Amount"), 0) DESC
            """;
        // A range with no entries returns an empty list.
        return await db.Database.SqlQueryRaw<RevenueMethodTotal>(Sql, from, to).ToListAsync(cancellationToken);
    }
}

/// <summary>
/// Wartość magazynu = Σ(Quantity × UnitCost) po pozycjach aktywnych z kosztem;
/// <paramref name="UnvaluedCount"/> liczy aktywne pozycje BEZ kosztu.
/// </summary>
public sealed record StockValuation(long ValuationCts, int UnvaluedCount, int ActiveCount);

public sealed record RevenueMethodTotal(int Method, long AmountCts, int LineCount);
