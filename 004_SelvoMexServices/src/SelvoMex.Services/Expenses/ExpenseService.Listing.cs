/*
 * Builds read-only expense list rows in three steps: one projected query over the entries matching
 * the caller's scope, then two batched lookups keyed by the loaded ids (lab-payment ids and
 * attachment counts), then an in-memory merge into DTOs and a final sort.
 */
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

public sealed partial class ExpenseService : IExpenseService
{
    // Read-only expense list for the given scope: category label, supplier name, reversal flag,
    // attachment count and lab-payment flag per row, ordered by entry date then id, both descending.
    public async Task<List<ExpenseRowDto>> ListAllAsync(
        System.Linq.Expressions.Expression<Func<ExpenseEntry, bool>> scope, CancellationToken cancellationToken)
    {
        // AsNoTracking and the anonymous projection load only the listed columns. The supplier
        // null check keeps entries without a supplier in the result, with a null name.
        var rows = await _db.ExpenseEntries.AsNoTracking()
            .Where(scope)
            .Select(e => new
            {
                e.Id,
                e.EntryDate,
                e.Label,
                e.PieceRef,
                e.AmountTtc,
                e.VatDeductible,
                e.ExpenseCategoryId,
                CategoryLabel = e.ExpenseCategory.LabelFr,
                e.SupplierId,
                SupplierName = e.Supplier == null ? null : e.Supplier.Name,
                e.IsDeductible,
                e.IsLocked,
                IsReversal = e.ReversalOfExpenseEntryId != null
            })
            .ToListAsync(cancellationToken);

        var ids = rows.Select(r => r.Id).ToList();
        // Both lookups run once for the whole id list, not once per row.
        var labIds = await LabExpenseIdsAsync(ids, cancellationToken);
        // Batched attachment-count preload (never per-row).
        var attachmentCounts = await AttachmentCountsAsync(ids, cancellationToken);

        // Rows absent from the counts map get the default count. Null label and piece reference
        // become empty strings. Sorting happens after mapping, so entries dated the same day with
        // ids 7 and 9 list 9 first.
        return rows
            .Select(r => new ExpenseRowDto(
                r.Id,
                r.EntryDate,
                r.Label ?? string.Empty,
                r.PieceRef ?? string.Empty,
                ExpenseLedger.ToCts(r.AmountTtc),
                ExpenseLedger.ToCts(r.VatDeductible),
                r.ExpenseCategoryId,
                r.CategoryLabel,
                r.SupplierId,
                r.SupplierName,
                r.IsDeductible,
                r.IsLocked,
                r.IsReversal,
                IsFromLab: labIds.Contains(r.Id),
                AttachmentCount: attachmentCounts.GetValueOrDefault(r.Id)))
            .OrderByDescending(r => r.EntryDate)
            .ThenByDescending(r => r.Id)
            .ToList();
    }
}
