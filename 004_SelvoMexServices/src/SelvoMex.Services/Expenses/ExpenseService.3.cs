using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Exceptions;
using SelvoMex.Services.Invoicing;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

public sealed partial class ExpenseService : IExpenseService
{
    // Load the main table then hydrate the two nullable relation labels via in-set maps (translatable, no
    // config-join projection). ScopeFilter is always over ExpenseEntry.
    private async Task<List<ExpenseRowDto>> LoadRowsAsync(
        System.Linq.Expressions.Expression<Func<ExpenseEntry, bool>>? scope,
        CancellationToken cancellationToken)
    {
        var raw = await ApplyScope(
            _db.Expenses.AsNoTracking().Include(e => e.ExpenseCategory).Include(e => e.Supplier),
            scope)
            .OrderBy(e => e.EntryDate)
            .ThenBy(e => e.Id)
            .Select(e => new { e.Id, e.EntryDate, e.DraftLabel, e.Payee, e.AmountTtc, e.VatAmount, e.ExpenseCategoryId, CategoryLabel = e.ExpenseCategory == null ? null : e.ExpenseCategory.LabelFr, e.SupplierId, SupplierName = e.Supplier == null ? null : e.Supplier.Name, e.PaymentMethodRaw, e.Status })
            .ToListAsync(cancellationToken);

        var attachableIds = raw.Where(r => r.Status == "ClassifiedDraft" || r.Status == "Confirmed").Select(r => r.Id).ToList();
        var hasPicture = await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && attachableIds.Contains(a.OwnerEntityId) && (a.MimeType == "image/jpeg" || a.MimeType == "image/heic"))
            .Select(a => a.OwnerEntityId).Distinct().ToListAsync(cancellationToken);
        var pictureSet = hasPicture.ToHashSet();
        var pairs = await _db.ExpenseAccountAllocations.AsNoTracking().Where(i => attachableIds.Contains(i.ExpenseEntryId)).Select(i => new { i.ExpenseEntryId, i.AccountId })
            .ToDictionaryAsync(i => i.ExpenseEntryId, i => i.AccountId, cancellationToken);
        return raw.Select(r => new ExpenseRowDto(r.Id, r.EntryDate, ExpenseLedger.FormatDisplayLabel(r.DraftLabel, r.Payee, r.EntryDate), ExpenseLedger.ToCts(r.AmountTtc), r.VatAmount, r.ExpenseCategoryId, r.CategoryLabel ?? "Catégorie à confirmer", r.SupplierId, r.SupplierName, pairs.TryGetValue(r.Id, out var pair) ? ExpenseAssemblyService.PairLabel(pair) : null, ExpenseLedger.HasPaymentMethod(r.PaymentMethodRaw), r.Status == "ClassifiedDraft" ? "OK" : pictureSet.Contains(r.Id) ? "confirm_picture_verification" : null, r.Status == "ClassifiedDraft" || pictureSet.Contains(r.Id), r.Status == "Draft")).ToList();
    }

    public async Task<ExpenseDetailDto?> GetAsync(int expenseId, CancellationToken cancellationToken)
    {
        var row = (await LoadRowsAsync(e => e.Id == expenseId, cancellationToken)).FirstOrDefault();
        if (row is null) return null;
        var attachments = (await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && a.OwnerEntityId == expenseId)
            .OrderBy(a => a.Id)
            .Select(a => new { a.Id, a.FileName, a.MimeType, a.SizeBytes, a.Sha256 })
            .ToListAsync(cancellationToken))
            .Select(a => new ExpenseAttachmentDto(a.Id, a.FileName, a.MimeType, a.SizeBytes, a.Sha256, a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))).ToList();
        var vatVisible = await IsVatVisibleAsync(row.EntryDate, cancellationToken);
        return new ExpenseDetailDto(row, attachments, vatVisible);
    }

    public async Task<List<RecurringExpenseDto>> ListRecurringAsync(
        System.Linq.Expressions.Expression<Func<RecurringExpenseTemplate, bool>> scope,
        CancellationToken cancellationToken)
    {
        var rows = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Where(scope)
            .OrderBy(t => t.DayOfMonth)
            .ThenBy(t => t.Id)
            .Select(t => new { t.Id, t.Label, t.AmountTtc, t.ExpenseCategoryId, CategoryLabel = t.ExpenseCategory.LabelFr, t.SupplierId, SupplierName = t.Supplier == null ? null : t.Supplier.Name, t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive })
            .ToListAsync(cancellationToken);

        return rows.Select(t => new RecurringExpenseDto(t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc), t.ExpenseCategoryId, t.CategoryLabel, t.SupplierId, t.SupplierName, t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive)).ToList();
    }
}
