using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

/// <summary>
/// Lectures de l'etat courant des depenses : liste filtree, detail,
/// referentiels pour les formulaires, recurrences en attente.
/// </summary>
public sealed partial class ExpenseService : IExpenseService
{
    public async Task<IReadOnlyList<PendingRecurrenceDto>> ListPendingRecurrencesAsync(CancellationToken cancellationToken = default)
    {
        var today = _clock.Today;

        // Rappels de recurrence dus (echeance ≤ aujourd'hui), actifs et non faits.
        var reminders = await _db.Reminders.AsNoTracking()
            .Where(r => r.IsActive && !r.IsDone
                        && r.LinkedEntityType == RecurrenceLinkType
                        && r.LinkedEntityId != null
                        && r.DueDate <= today)
            .Select(r => new { r.Id, r.DueDate, TemplateId = r.LinkedEntityId!.Value })
            .ToListAsync(cancellationToken);

        if (reminders.Count == 0)
        {
            return Array.Empty<PendingRecurrenceDto>();
        }

        var templateIds = reminders.Select(r => r.TemplateId).Distinct().ToList();
        var templates = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Where(t => t.IsActive && templateIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Label, t.AmountTtc, CategoryLabel = t.ExpenseCategory.LabelFr })
            .ToListAsync(cancellationToken);

        var result = new List<PendingRecurrenceDto>();
        result.AddRange(reminders
            .Join(templates, r => r.TemplateId, t => t.Id, (r, t)
                => new PendingRecurrenceDto(r.Id, t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc), t.CategoryLabel, r.DueDate))
            .OrderBy(p => p.DueDate)
            .ThenBy(p => p.ReminderId));
        return result;
    }

    public async Task<IReadOnlyList<SupplierDto>> ListSuppliersAsync(bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => includeInactive || s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);

        var counts = await _db.ExpenseEntries
            .Where(e => e.SupplierId != null)
            .GroupBy(e => e.SupplierId!.Value)
            .Select(g => new { SupplierId = g.Key, LineCount = g.Count() })
            .ToDictionaryAsync(g => g.SupplierId, g => g.LineCount, cancellationToken);

        var result = new List<SupplierDto>();
        result.AddRange(suppliers.Select(s => new SupplierDto(
            s.Id,
            s.Name,
            s.Siret,
            s.Website,
            s.ContactEmail,
            s.ContactPhone,
            s.AddressLine1,
            s.AddressLine2,
            s.PostalCode,
            s.City,
            s.CountryCode,
            s.PaymentIban,
            s.PaymentBic,
            s.DefaultVatRateId,
            s.IsActive,
            counts.GetValueOrDefault(s.Id))));
        return result;
    }

    public async Task<ExpenseDetailDto?> GetDetailAsync(int expenseId, CancellationToken cancellationToken = default)
    {
        var rows = await ListAsync(new ExpenseListQueryDto { ExpenseId = expenseId }, cancellationToken);
        var row = rows.Count == 0 ? null : rows[0];
        if (row is null)
        {
            return null;
        }

        var attachments = await _db.ExpenseAttachments.AsNoTracking()
            .Where(a => a.ExpenseEntryId == expenseId)
            .OrderBy(a => a.Id)
            .Select(a => new ExpenseAttachmentDto(
                a.Id,
                a.FileName,
                a.MimeType,
                a.SizeBytes,
                a.Sha256,
                _storage.IsPresent(a)))
            .ToListAsync(cancellationToken);

        return new ExpenseDetailDto(row, attachments);
    }
}
