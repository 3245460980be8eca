using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Fiscal;

/// <summary>
/// Agrégats annuels partagés par le Pilotage (CA du jalon fiscal) et le Fiscal (recap de l'exercice) :
/// mois verrouillés + totaux des mois verrouillés.
/// </summary>
public static class FiscalYearTotals
{
    /// <summary>Libellé fixe de la catégorie système « Amortissements ».</summary>
    private const string DepreciationCategoryLabel = "Amortissements";

    /// <summary>Mois verrouillés de l'exercice, triés par ordre croissant.</summary>
    public static async Task<IReadOnlyList<int>> ClosedMonthsAsync(
        SelvoMexDbContext db, int year, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        return await db.FiscalPeriodLocks.AsNoTracking()
            .Where(l => l.Year == year)
            .OrderBy(l => l.Month)
            .Select(l => l.Month)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Totaux d'un exercice restreints aux mois verrouillés : recettes (nettes, extournes
    /// négatives incluses), dépenses TTC, part déductible, amortissements — en centimes.
    /// </summary>
    /// <remarks>
    /// Clinique par construction du contexte : filtres année/mois uniquement. Recettes = somme de
    /// <c>Amount</c> des recettes ; dépenses = somme de <c>AmountTtc</c>, part déductible sur
    /// <c>IsDeductible</c>, amortissement = dépenses de la catégorie système « Amortissements ».
    /// </remarks>
    public static async Task<FiscalYearSums> LoadAsync(SelvoMexDbContext db, int year,
        IReadOnlyCollection<int> closedMonths, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(closedMonths);

        // With no locked month there is nothing to restrict to, so both queries are skipped and
        // every total is zero.
        if (closedMonths.Count == 0)
        {
            return new FiscalYearSums(0, 0, 0, 0);
        }

        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);

        // The interpolated values become SQL parameters rather than text. Rows are grouped by
        // month in SQL and filtered on locked months in memory.
        var revenues = await db.Database.SqlQuery<MonthlyAmount>($"""
            SELECT EXTRACT(MONTH FROM "EntryDate")::int AS "Month",
                   COALESCE(SUM("Amount"), 0) AS "AmountCts"
            FROM "RevenueEntry"
            WHERE "EntryDate" >= {from} AND "EntryDate" <= {to}
            GROUP BY 1
            """).ToListAsync(cancellationToken);

        // The inner join keeps only expenses whose category row exists. COALESCE turns a FILTER
        // that matches no row into 0 rather than NULL. Depreciation needs both IsSystem and the
        // exact label, so a user category with the same name is not counted.
        var expenses = await db.Database.SqlQuery<MonthlyExpense>($"""
            SELECT EXTRACT(MONTH FROM e."EntryDate")::int AS "Month",
                   COALESCE(SUM(e."AmountTtc"), 0) AS "TotalTtcCts",
                   COALESCE(SUM(e."AmountTtc") FILTER (WHERE e."IsDeductible"), 0) AS "DeductibleCts",
                   COALESCE(SUM(e."AmountTtc") FILTER (
                       WHERE c."IsSystem" AND c."LabelFr" = {DepreciationCategoryLabel}), 0)
                       AS "DepreciationCts"
            FROM "ExpenseEntry" e
            JOIN "ExpenseCategory" c ON c."Id" = e."ExpenseCategoryId"
            WHERE e."EntryDate" >= {from} AND e."EntryDate" <= {to}
            GROUP BY 1
            """).ToListAsync(cancellationToken);

        // Duplicate months collapse here, so no month is summed twice. Values outside 1..12 match
        // no row.
        var months = closedMonths.ToHashSet();
        // Revenue can be negative through reversals. LINQ Sum over long throws OverflowException
        // rather than wrapping.
        long revenueCts = revenues.Where(r => months.Contains(r.Month)).Sum(r => r.AmountCts);
        long expensesTtc = expenses.Where(e => months.Contains(e.Month)).Sum(e => e.TotalTtcCts);
        long deductible = expenses.Where(e => months.Contains(e.Month)).Sum(e => e.DeductibleCts);
        long depreciation = expenses.Where(e => months.Contains(e.Month)).Sum(e => e.DepreciationCts);

        return new FiscalYearSums(revenueCts, expensesTtc, deductible, depreciation);
    }

    /// <summary>Mois (1..12) + montant net des recettes en centimes.</summary>
    private sealed record MonthlyAmount(int Month, long AmountCts);

    /// <summary>Mois + (TTC, part déductible, amortissement) agrégés en centimes.</summary>
    private sealed record MonthlyExpense(int Month, long TotalTtcCts, long DeductibleCts, long DepreciationCts);
}

/// <summary>Totaux annuels restreints aux mois verrouillés, en centimes (0 si aucun verrou).</summary>
public readonly record struct FiscalYearSums(
    long TurnoverCts,
    long ExpensesTtcCts,
    long DeductibleCts,
    long DepreciationCts);
