using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

/// <summary>Read-side cost accounting. Every figure derives as a SUM over
/// the ExpenseEntry lines — never a stored counter.</summary>
public static class ExpenseLedger
{
    // Expense-ledger advisory-lock class; the object id is YYYYMM for the
    // month lock.
    private const int AdvisoryLockClassId = 8;

    /// <summary>
    /// ToCts scales by this before rounding, so 12.345 gives 1235 and -12.345 gives -1235.
    /// </summary>
    private const decimal CentimesPerDinar = 100m;

    /// <summary>Month-granular advisory lock: serialises concurrent entries /
    /// closings against one month. Issued through the entity database facade
    /// as a transaction-scoped lock, so it composes on the caller's
    /// transaction.</summary>
    public static Task LockMonthAsync(SelvoMexDbContext db, DateOnly month, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The day is ignored, so every date in one month maps to the same lock id. For example,
        // month 7 of year Y gives Y * 100 + 7.
        int objId = month.Year * 100 + month.Month;
        // The transaction-scoped lock is held until the caller's transaction commits or rolls
        // back. Without an open transaction, it is released as soon as this statement ends.
        return db.Database.ExecuteSqlAsync(
            $"SELECT pg_advisory_xact_lock({AdvisoryLockClassId}, {objId})",
            cancellationToken);
    }

    /// <summary>Per-ExpenseEntry row lock: takes <c>FOR UPDATE</c> on the
    /// line so concurrent changes to it serialise within the caller's
    /// transaction.</summary>
    public static Task LockExpenseAsync(
        SelvoMexDbContext db, int expenseId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The row stays locked until the transaction ends. An id with no row locks nothing and
        // raises no error.
        return db.Database.ExecuteSqlAsync($"""
            SELECT 1 FROM "ExpenseEntry" WHERE "Id" = {expenseId} FOR UPDATE
            """, cancellationToken);
    }

    /// <summary>Full-window rollup over ExpenseEntry.EntryDate. Every figure
    /// is in centimes.</summary>
    public static Task<ExpenseTotals> SumPeriodAsync(
        SelvoMexDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // An aggregate without GROUP BY always yields exactly one row, so SingleAsync holds even
        // for an empty window. COALESCE turns a NULL sum into 0 so it maps onto long. Both window
        // bounds are inclusive.
        return db.Database.SqlQuery<ExpenseTotals>($"""
            SELECT
                COALESCE(SUM("AmountTtc"), 0)                                        AS "TotalTtcCts",
                COALESCE(SUM("AmountTtc") FILTER (WHERE "IsDeductible"), 0)          AS "DeductibleCts",
                COALESCE(SUM("VatDeductible"), 0)                                    AS "VatDeductibleCts",
                COUNT(*)                                                             AS "LineCount"
            FROM "ExpenseEntry"
            WHERE "EntryDate" >= {from} AND "EntryDate" <= {to}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Spendings grouped by category, ordered by the category display
    /// order. Only categories with lines in the window are listed.</summary>
    public static async Task<IReadOnlyList<ExpenseGroupTotal>> SumByCategoryAsync(
        SelvoMexDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The inner join leaves out lines with no matching category. DisplayOrder is grouped so
        // ORDER BY can use it. Equal DisplayOrder values come back in no fixed order.
        return await db.Database.SqlQuery<ExpenseGroupTotal>($"""
            SELECT
                c."Id"                                AS "Id",
                c."LabelFr"                           AS "Label",
                COALESCE(SUM(e."AmountTtc"), 0)       AS "AmountCts",
                COUNT(*)                              AS "LineCount"
            FROM "ExpenseEntry" e
            JOIN "ExpenseCategory" c ON c."Id" = e."ExpenseCategoryId"
            WHERE e."EntryDate" >= {from} AND e."EntryDate" <= {to}
            GROUP BY c."Id", c."LabelFr", c."DisplayOrder"
            ORDER BY c."DisplayOrder"
            """).ToListAsync(cancellationToken);
    }

    /// <summary>Spendings grouped by supplier, descending amount — only the
    /// suppliers actually spent with.</summary>
    public static async Task<IReadOnlyList<ExpenseGroupTotal>> SumBySupplierAsync(
        SelvoMexDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Lines with no matching supplier are left out. Suppliers with equal amounts come back in
        // no fixed order.
        return await db.Database.SqlQuery<ExpenseGroupTotal>($"""
            SELECT
                s."Id"                                AS "Id",
                s."Name"                              AS "Label",
                COALESCE(SUM(e."AmountTtc"), 0)       AS "AmountCts",
                COUNT(*)                              AS "LineCount"
            FROM "ExpenseEntry" e
            JOIN "Supplier" s ON s."Id" = e."SupplierId"
            WHERE e."EntryDate" >= {from} AND e."EntryDate" <= {to}
            GROUP BY s."Id", s."Name"
            ORDER BY COALESCE(SUM(e."AmountTtc"), 0) DESC
            """).ToListAsync(cancellationToken);
    }

    /// <summary>TTC supplier rollup over a window the caller shapes.
    /// Cents; zero where none spent.</summary>
    public static Task<long> SumSupplierAsync(
        SelvoMexDbContext db, int supplierId, DateOnly from, DateOnly to,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // EF Core maps a scalar SqlQuery result from a column named Value, so the alias must stay.
        return db.Database.SqlQuery<long>($"""
            SELECT COALESCE(SUM("AmountTtc"), 0) AS "Value"
            FROM "ExpenseEntry"
            WHERE "SupplierId" = {supplierId}
              AND "EntryDate" >= {from} AND "EntryDate" <= {to}
            """).SingleAsync(cancellationToken);
    }

    /// <summary>Decimal → centimes, round-half-away-from-zero.</summary>
    public static long ToCts(decimal amount)
        => (long)Math.Round(amount * CentimesPerDinar, MidpointRounding.AwayFromZero);

    /// <summary>Centimes → decimal dinars (DTO rendering).</summary>
    public static decimal FromCts(long centimes) => centimes / CentimesPerDinar;
}

/// <summary>Full-window rollup. The deductible slices are the deductible
/// amount TTC and the deductible VAT.</summary>
public sealed record ExpenseTotals(long TotalTtcCts, long DeductibleCts, long VatDeductibleCts, int LineCount);

/// <summary>One category or supplier rollup line.</summary>
public sealed record ExpenseGroupTotal(int Id, string Label, long AmountCts, int LineCount);
