/*
 * Builds the supplier list with a count of expense entries per supplier, and counts attachments
 * per expense. Suppliers and counts come from two untracked queries and are joined in memory by
 * supplier id.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

/// <summary>Service dépenses : registre, fournisseurs, récurrences, pièces jointes.</summary>
public sealed partial class ExpenseService : IExpenseService
{
    // ── Fournisseurs ─────────────────────────────────────────────────────
    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool includeInactive, CancellationToken cancellationToken)
    {
        var suppliers = await _db.Suppliers.AsNoTracking()
            .Where(s => includeInactive || s.IsActive)
            .OrderBy(s => s.Name)
            .ToListAsync(cancellationToken);
        // Counts entries for every supplier, not only the loaded ones; entries without a supplier
        // are excluded.
        Dictionary<int, int> counts = await _db.ExpenseEntries
            .AsNoTracking()
            .Where(e => e.SupplierId != null)
            .GroupBy(e => e.SupplierId!.Value)
            .Select(g => new { SupplierId = g.Key, LineCount = g.Count() })
            .ToDictionaryAsync(x => x.SupplierId, x => x.LineCount, cancellationToken);
        // Suppliers with no entries are absent from the dictionary, so GetValueOrDefault gives
        // them 0.
        return suppliers.Select(s => ToDto(s, counts.GetValueOrDefault(s.Id))).ToList();
    }

    /// <summary>
    /// Expenses with no attachments have no key in the returned map.
    /// </summary>
    private async Task<Dictionary<int, int>> AttachmentCountsAsync(List<int> expenseIds, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty map without querying the database.
        if (expenseIds.Count == 0) return new Dictionary<int, int>();

        // The owner-type filter keeps attachments of other entity types that share an id out of
        // the counts.
        return await _db.Attachments.AsNoTracking()
            .Where(a => a.OwnerEntityType == ExpenseOwnerType && expenseIds.Contains(a.OwnerEntityId))
            .GroupBy(a => a.OwnerEntityId)
            .Select(g => new { ExpenseId = g.Key, FileCount = g.Count() })
            .ToDictionaryAsync(x => x.ExpenseId, x => x.FileCount, cancellationToken);
    }
}
