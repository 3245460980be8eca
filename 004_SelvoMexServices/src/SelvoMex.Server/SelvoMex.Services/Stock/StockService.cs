#nullable enable

using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Service for managing clinic stock items, stock movements, and inventory counts (stock-taking).
/// </summary>
public sealed partial class StockService : IStockService
{
    public async Task<StockItemDetailDto?> GetStockItemDetailAsync(int stockItemId, CancellationToken cancellationToken = default)
    {
        DateOnly today = _clock.Today;
        int leadDays = await GetExpiryLeadDaysAsync(cancellationToken);
        var item = await _db.StockItems.AsNoTracking()
            .Where(i => i.Id == stockItemId)
            .Select(i => new StockItemProjection(i.Id, i.Name, i.Category, i.Unit, i.Quantity,
                i.AlertThreshold, i.ExpiryDate, i.UnitCost, i.IsActive))
            .FirstOrDefaultAsync(cancellationToken);
        if (item is null)
        {
            return null;
        }
        var movements = await _db.StockMovements.AsNoTracking()
            .Where(m => m.StockItemId == stockItemId)
            .OrderByDescending(m => m.MovedAt)
            .ThenByDescending(m => m.Id)
            .Take(MovementHistoryLimit)
            .Select(m => new StockMovementRowDto(m.Id, m.Type, m.Quantity, m.MovedAt, m.Notes,
                _db.Users.Where(u => u.Id == m.CreatedByUserId).Select(u => u.FullName).FirstOrDefault()))
            .ToListAsync(cancellationToken);
        return new StockItemDetailDto(ToRow(item, today, leadDays), movements);
    }
    public async Task<StockOperationResult<StockTakeDto>> CancelStockTakeAsync(int stockTakeId, CancellationToken cancellationToken = default)
    {
        var asCounts = await _db.StockTakes
            .Where(t => t.Id == stockTakeId)
            .Select(t => new { t.Id, t.Date, t.Status, t.Notes })
            .FirstOrDefaultAsync(cancellationToken);
        if (asCounts is null)
        {
            throw new StockNotFoundException();
        }
        if (asCounts.Status == StockTakeStatus.Closed)
        {
            return StockOperationResult<StockTakeDto>.AlreadyClosed();
        }
        if (asCounts.Status == StockTakeStatus.Cancelled)
        {
            var lines = await _db.StockTakeLines.AsNoTracking()
                .Where(l => l.StockTakeId == stockTakeId)
                .Select(l => new { l.Id, l.StockItemId, StockItemName = l.StockItem!.Name, l.ExpectedQuantity, l.CountedQuantity, l.Discrepancy })
                .ToListAsync(cancellationToken);
            return StockOperationResult<StockTakeDto>.Ok(new StockTakeDto(asCounts.Id, asCounts.Date, asCounts.Status, asCounts.Notes, lines));
        }
        var lineCounts = await _db.StockTakeLines.AsNoTracking()
            .Where(l => l.StockTakeId == stockTakeId)
            .Select(l => new { l.Id, l.StockItemId, StockItemName = l.StockItem!.Name, l.ExpectedQuantity, l.CountedQuantity, l.Discrepancy })
            .ToListAsync(cancellationToken);
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        var take = await _db.StockTakes.FirstAsync(t => t.Id == stockTakeId, cancellationToken);
        take.Status = StockTakeStatus.Cancelled;
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return StockOperationResult<StockTakeDto>.Ok(new StockTakeDto(take.Id, take.Date, take.Status, take.Notes, lineCounts));
    }
}
