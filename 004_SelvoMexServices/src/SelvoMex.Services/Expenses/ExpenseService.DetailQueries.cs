/*
 * Builds read-only views of expenses and recurring expense templates. GetAsync reuses ListAllAsync
 * filtered to one id, then adds that expense's attachments and a VAT-deductible visibility flag
 * derived from its entry date. ListRecurringAsync applies a caller-supplied filter to templates
 * and converts amounts through ExpenseLedger.ToCts.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

public sealed partial class ExpenseService : IExpenseService
{
    public async Task<ExpenseDetailDto?> GetAsync(int expenseId, CancellationToken cancellationToken)
    {
        // Taking the row from ListAllAsync gives the detail the same projection as list rows; an
        // unknown id yields null.
        var row = (await ListAllAsync(e => e.Id == expenseId, cancellationToken)).FirstOrDefault();
        if (row is null) return null;
        // The image flag is computed in memory after loading, with a case-insensitive prefix test,
        // so "IMAGE/PNG" counts as an image.
        var attachments = (await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && a.OwnerEntityId == expenseId)
            .OrderBy(a => a.Id)
            .Select(a => new { a.Id, a.FileName, a.MimeType, a.SizeBytes, a.Sha256 })
            .ToListAsync(cancellationToken))
            .Select(a => new ExpenseAttachmentDto(a.Id, a.FileName, a.MimeType, a.SizeBytes, a.Sha256, a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))).ToList();
        var vatVisible = await IsVatDeductibleVisibleAsync(row.EntryDate, cancellationToken);
        return new ExpenseDetailDto(row, attachments, vatVisible);
    }

    public async Task<List<RecurringExpenseDto>> ListRecurringAsync(
        System.Linq.Expressions.Expression<Func<RecurringExpenseTemplate, bool>> scope,
        CancellationToken cancellationToken)
    {
        // Ordering by DayOfMonth then Id keeps templates sharing a day in a stable order;
        // SupplierName is null when no supplier is linked.
        var rows = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Where(scope)
            .OrderBy(t => t.DayOfMonth)
            .ThenBy(t => t.Id)
            .Select(t => new { t.Id, t.Label, t.AmountTtc, t.ExpenseCategoryId, CategoryLabel = t.ExpenseCategory.LabelFr, t.SupplierId, SupplierName = t.Supplier == null ? null : t.Supplier.Name, t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive })
            .ToListAsync(cancellationToken);

        // The ToCts conversion runs on the loaded rows, not inside the database query.
        return rows.Select(t => new RecurringExpenseDto(t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc), t.ExpenseCategoryId, t.CategoryLabel, t.SupplierId, t.SupplierName, t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive)).ToList();
    }
}
