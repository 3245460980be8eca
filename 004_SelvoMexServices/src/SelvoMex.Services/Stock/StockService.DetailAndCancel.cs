/*
 * Reads one stock item with its recent movement history, and cancels a stock-take that is still
 * open. The detail read runs two no-tracking queries: first the item projection, which is turned
 * into a row using today's date and the expiry lead days, then the newest movements, each with the
 * creating user's name. Cancelling first checks the status without tracking. It then reloads the
 * take inside a transaction, changes it, audits before and after snapshots, saves, commits and
 * returns the reloaded take.
 */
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
    /// <summary>
    /// Returns null when no item has the given id, so the movements query runs only for an existing
    /// item.
    /// </summary>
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
    public async Task<StockOperationResult<StockTakeDto>> CancelStockTakeAsync(int stockTakeId, StockActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var asCounts = await _db.StockTakes.AsNoTracking()
            .Where(t => t.Id == stockTakeId)
            .Select(t => new { t.Id, t.TakeDate, t.Status, t.Notes })
            .FirstOrDefaultAsync(cancellationToken);
        if (asCounts is null)
        {
            return NotFound<StockTakeDto>();
        }
        // Validated takes are closed and give a conflict; already cancelled takes are returned
        // unchanged, so repeating the call still succeeds.
        if (asCounts.Status == StockTakeStatus.Validated)
        {
            return Conflict<StockTakeDto>(StockErrorCodes.StockTakeClosed);
        }
        if (asCounts.Status == StockTakeStatus.Cancelled)
        {
            return await LoadedTakeAsync(stockTakeId, cancellationToken);
        }
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        // FirstAsync throws if the take was removed after the earlier check.
        var take = await _db.StockTakes.FirstAsync(t => t.Id == stockTakeId, cancellationToken);
        var lineCount = await _db.StockTakeLines.CountAsync(l => l.StockTakeId == stockTakeId, cancellationToken);
        // Lines are not touched, so the same line count goes into both snapshots and only status
        // and update fields differ.
        var before = SnapshotTake(take, lineCount);
        take.Status = StockTakeStatus.Cancelled;
        take.UpdatedAtUtc = _clock.UtcNow;
        take.UpdatedByUserId = context.UserId;
        AddAudit("StockTake", take.Id, CancelAction, context, before, SnapshotTake(take, lineCount));
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // Logging happens only after the commit succeeds.
        LogStockTakeCancelled(take.Id);
        return await LoadedTakeAsync(take.Id, cancellationToken);
    }
}
