/*
 * Builds stock item rows for display. It reads items without change tracking, drops archived ones
 * unless asked, projects the needed columns, loads them, then turns each into a row through ToRow
 * using today and the lead days. Category filtering and sorting by name then Id happen in memory
 * afterwards. The alert list reuses this overview for active items of every category and keeps
 * only rows flagged low, out of stock, expired or expiring soon.
 */
using System.Linq.Expressions;
using SelvoMex.Data;
using SelvoMex.Domain.Constants;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Expenses;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Stock;

public sealed partial class StockService : IStockService
{
    // Projection interne des articles de stock
    private sealed record StockItemProjection(
        int Id,
        string Name,
        StockItemCategory Category,
        string Unit,
        double Quantity,
        double AlertThreshold,
        DateOnly? ExpiryDate,
        decimal? UnitCost,
        bool IsActive);

    public async Task<List<StockItemRowDto>> GetOverviewAsync(StockItemCategory? category, bool includeArchived,
        DateOnly today, int leadDays, double epsilon, CancellationToken cancellationToken = default)
    {
        DateOnly horizon = today.AddDays(leadDays);

        // The rows are only read and never saved back, so the context does not need to track them.
        IQueryable<StockItem> q = _context.StockItems.AsNoTracking();
        if (!includeArchived)
        {
            q = q.Where(i => i.IsActive);
        }

        // The query selects only these nine columns, and ToRow is applied after the list is
        // loaded.
        var projected = q.Select(i => new StockItemProjection(
            i.Id, i.Name, i.Category, i.Unit, i.Quantity, i.AlertThreshold,
            i.ExpiryDate, i.UnitCost, i.IsActive));

        List<StockItemProjection> projection = await projected.ToListAsync(cancellationToken);

        StockItemCategory wanted = category ?? StockItemCategory.Food;

        // A null category keeps every row. Rows with the same Name are ordered by Id, which keeps
        // the order stable.
        List<StockItemRowDto> rows = projection
            .Select(row => ToRow(row, today, leadDays))
            .Where(r => category is not null ? r.Category == wanted : true)
            .OrderBy(r => r.Name)
            .ThenBy(r => r.Id)
            .ToList();

        return rows;
    }

    public async Task<List<StockItemRowDto>> GetAlertsAsync(DateOnly today, int leadDays, double epsilon,
        int? reminderLeadDays = null, CancellationToken cancellationToken = default)
    {
        // A null category and no archived items means alerts cover the active items of every
        // category.
        var rows = await GetOverviewAsync(null, includeArchived: false, today, leadDays, epsilon, cancellationToken);
        return rows
            .Where(r => r.IsLow || r.IsOutOfStock || r.IsExpired || r.IsExpiringSoon)
            .OrderBy(r => r.Category)
            .ThenBy(r => r.Name)
            .ThenBy(r => r.Id)
            .ToList();
    }
}
