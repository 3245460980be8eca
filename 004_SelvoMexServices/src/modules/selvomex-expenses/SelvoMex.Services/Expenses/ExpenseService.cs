using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

/// <summary>Service dépenses : registre, fournisseurs, récurrences, pièces jointes.</summary>
public sealed partial class ExpenseService : IExpenseService
{
    /// <summary>Montants d'une écriture validés (cts).</summary>
    private sealed record ValidatedExpense(ExpenseCategory Category, long VatDeductibleCts);

    // ── Fournisseurs ─────────────────────────────────────────────────────
    public async Task<IReadOnlyList<SupplierDto>> ListSuppliersAsync(bool includeInactive, CancellationToken cancellationToken)
    {
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => includeInactive || s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);
        Dictionary<int, int> counts = await _db.Expenses
            .AsNoTracking()
            .Where(e => e.SupplierId != null)
            .GroupBy(e => e.SupplierId!.Value)
            .Select(g => new { SupplierId = g.Key, LineCount = g.Count() })
            .ToDictionaryAsync(x => x.SupplierId, x => x.LineCount, cancellationToken);
        return suppliers.Select(s => ToDto(s, counts.GetValueOrDefault(s.Id))).ToList();
    }

    // ── Registre ─────────────────────────────────────────────────────────
    public async Task<IReadOnlyList<PendingRecurrenceDto>> GetPendingRecurrencesAsync(CancellationToken cancellationToken)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
        var reminders = await _db.TaskReminders.AsNoTracking()
            .Where(r => r.RecurringExpenseTemplateId != null && r.DueDate <= today)
            .Select(r => new { r.Id, r.DueDate, TemplateId = r.RecurringExpenseTemplateId!.Value })
            .ToListAsync(cancellationToken);

        if (reminders.Count == 0) return [];

        var templateIds = reminders.Select(r => r.TemplateId).Distinct().ToList();
        var templates = await _db.RecurringExpenseTemplatesView.AsNoTracking()
            .Where(t => templateIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Label, t.AmountTtc, t.CategoryLabel })
            .ToListAsync(cancellationToken);

        return reminders
            .Join(templates, r => r.TemplateId, t => t.Id,
                (r, t) => new PendingRecurrenceDto(r.Id, t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc), t.CategoryLabel, r.DueDate))
            .OrderBy(p => p.DueDate).ThenBy(p => p.ReminderId)
            .ToList();
    }

    public async Task<IReadOnlyList<ExpenseRowDto>> ListExpensesAsync(DateOnly fromDate, DateOnly toDate, int? categoryId, bool includeLocked, bool includeReversals, CancellationToken cancellationToken)
    {
        IQueryable<ExpenseRowView> q = _db.ExpenseRowsView.AsNoTracking().Where(e => e.EntryDate >= fromDate && e.EntryDate <= toDate);
        if (categoryId.HasValue) q = q.Where(e => e.ExpenseCategoryId == categoryId.Value);
        if (!includeLocked) q = q.Where(e => !e.IsLocked);
        if (!includeReversals) q = q.Where(e => !e.IsReversal);

        var rows = await q
            .Select(e => new
            {
                e.Id, e.EntryDate, e.Label, e.PieceRef,
                e.AmountTtc, e.VatDeductible,
                e.ExpenseCategoryId, e.CategoryLabel,
                e.SupplierId, e.SupplierName,
                e.IsDeductible, e.IsLocked, e.IsReversal
            })
            .ToListAsync(cancellationToken);

        var ids = rows.Select(r => r.Id).ToList();
        Dictionary<int, int> attachmentCounts = await CountAttachmentsAsync(ids, cancellationToken);

        HashSet<int> labIds = ids.Count == 0
            ? []
            : [.. await _db.Expenses.AsNoTracking()
                .Where(e => e.SupplierId != null && ids.Contains(e.Id) && e.IsLaboratoryPurchase)
                .Select(e => e.Id)
                .Distinct()
                .ToListAsync(cancellationToken)];

        return rows.Select(r => new ExpenseRowDto(
            r.Id, r.EntryDate, r.Label, r.PieceRef,
            ExpenseLedger.ToCts(r.AmountTtc), ExpenseLedger.ToCts(r.VatDeductible),
            r.ExpenseCategoryId, r.CategoryLabel,
            r.SupplierId, r.SupplierName,
            r.IsDeductible, r.IsLocked, r.IsReversal,
            labIds.Contains(r.Id),
            attachmentCounts.GetValueOrDefault(r.Id)))
            .OrderBy(r => r.EntryDate).ThenBy(r => r.Id)
            .ToList();
    }

    private async Task<Dictionary<int, int>> CountAttachmentsAsync(List<int> expenseIds, CancellationToken cancellationToken)
    {
        if (expenseIds.Count == 0) return new Dictionary<int, int>();

        return await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && expenseIds.Contains(a.OwnerEntityId))
            .GroupBy(a => a.OwnerEntityId)
            .Select(g => new { ExpenseId = g.Key, FileCount = g.Count() })
            .ToDictionaryAsync(x => x.ExpenseId, x => x.FileCount, cancellationToken);
    }

    public async Task<IReadOnlyList<ExpenseAttachmentDto>> ListAttachmentsAsync(int expenseId, CancellationToken cancellationToken)
    {
        // L'existence de l'écriture est vérifiée AVANT d'exposer des métadonnées.
        if (!await _db.Expenses.AsNoTracking().AnyAsync(e => e.Id == expenseId, cancellationToken))
            throw new KeyNotFoundException("Écriture introuvable.");

        var rows = await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && a.OwnerEntityId == expenseId)
            .OrderBy(a => a.OriginalFileName).ThenBy(a => a.Id)
            .Select(a => new { a.Id, FileName = a.OriginalFileName, a.MimeType, a.SizeBytes, a.Sha256 })
            .ToListAsync(cancellationToken);

        return rows.Select(a => new ExpenseAttachmentDto(a.Id, a.FileName, a.MimeType, a.SizeBytes, a.Sha256,
            a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))).ToList();
    }

    public async Task<IReadOnlyList<RecurringExpenseDto>> ListRecurringTemplatesAsync(bool includeInactive, CancellationToken cancellationToken)
    {
        IQueryable<RecurringExpenseTemplateView> q = _db.RecurringExpenseTemplatesView.AsNoTracking();
        if (!includeInactive) q = q.Where(t => t.IsActive);

        var rows = await q.OrderBy(t => t.Label)
            .Select(t => new
            {
                t.Id, t.Label, t.AmountTtc,
                t.ExpenseCategoryId, t.CategoryLabel,
                t.SupplierId, t.SupplierName,
                t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive
            })
            .ToListAsync(cancellationToken);
        return rows.Select(t => new RecurringExpenseDto(
            t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc),
            t.ExpenseCategoryId, t.CategoryLabel,
            t.SupplierId, t.SupplierName,
            t.DayOfMonth, t.LastGeneratedPeriod, t.IsActive)).ToList();
    }
}
