using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Stock;

/// <summary>
/// The full stock service: the read surface plus the M10 writes that are one aggregate with it —
/// the ledger-backed item mutations (<see cref="StockItemCommands"/>), <c>AdjustStockAsync</c> (which
/// retires M2's <c>AdjustAsync</c> throw) and stock threshold alert detection — plus the <c>StockTake</c>
/// methods in <c>StockService.StockTakes.cs</c>. The registration was already in place from M5.
/// </summary>
/// <remarks>
/// Stock writes honour the *stock* workstation constraint, not the shared (CNAM) constraint that
/// <c>FacturationService</c> / <c>CarteVitaleService</c> use: stock moves in CNAM managed rooms as in
/// liberal rooms (specs PF-3-10-4, PF-3-16-4, PF-4-7-3). So every write path here resolves
/// <c>RoomFeatureOptions.StockWorkstationConstraintEnabled</c> and reports an impossible workstation as a
/// Contract-5 <c>403 ERR-M1-19-11</c> — while <c>FacturationService</c>'s shared constraint lets CNAM
/// write fall straight through.
/// </remarks>
public sealed partial class StockService(SelvoMexDbContext db, IEventBroadcaster events,
    IClock clock, ILoggerFactory loggers) : IStockService
{
    private readonly SelvoMexDbContext _db = db;
    private readonly IEventBroadcaster _events = events;
    private readonly IClock _clock = clock;
    private readonly global::Microsoft.Extensions.Logging.ILogger _logger =
        loggers.CreateLogger("Stock.Service");

    #region Stock take validation

    public async Task<StockOperationResult<StockTakeDto>> ValidateStockTakeAsync(int stockTakeId,
        StockActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        await StockLedger.LockStockTakeAsync(_db, cancellationToken);

        var stockTake = await _db.StockTakes.FirstOrDefaultAsync(t => t.Id == stockTakeId, cancellationToken);
        if (stockTake is null)
        {
            await transaction.RollbackAsync(cancellationToken);
            return NotFound<StockTakeDto>();
        }

        if (stockTake.Status != StockTakeStatus.Draft)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Conflict<StockTakeDto>("ERR-M10-09", null);
        }

        // Only counted lines take part; uncounted lines leave their item untouched.
        var lines = await _db.StockTakeLines
            .Where(l => l.StockTakeId == stockTakeId && l.CountedQty != null)
            .OrderBy(l => l.StockItemId)
            .ToListAsync(cancellationToken);
        var itemIds = lines.ConvertAll(l => l.StockItemId);
        foreach (var itemId in itemIds)
        {
            await StockLedger.LockItemAsync(_db, itemId, cancellationToken);
        }

        var items = (await _db.StockItems.Where(i => itemIds.Contains(i.Id)).ToListAsync(cancellationToken))
            .ToDictionary(i => i.Id);
        var adjusted = new List<(StockItem Item, double Before)>();
        foreach (var line in lines)
        {
            if (!items.TryGetValue(line.StockItemId, out var item))
            {
                continue;
            }

            line.TheoreticalQty = item.Quantity;
            if (StockRules.NeedsAdjustment(item.Quantity, line.CountedQty))
            {
                var delta = line.CountedQty!.Value - item.Quantity;
                var before = item.Quantity;
                AppendMovement(item, StockMovementType.Adjustment, delta, _clock.LocalNow,
                    string.Create(CultureInfo.InvariantCulture, $"Inventaire n°{stockTake.Id}"), context);
                adjusted.Add((item, before));
            }
        }

        await _db.SaveChangesAsync(cancellationToken);

        stockTake.Status = StockTakeStatus.Validated;
        stockTake.UpdatedAtUtc = _clock.UtcNow;
        stockTake.UpdatedByUserId = context.UserId;
        AddAudit("StockTake", stockTake.Id, ValidateAction, context,
            Snapshot(new { Status = StockTakeStatus.Draft }),
            Snapshot(new { Status = StockTakeStatus.Validated, Adjustments = adjusted.Count }));
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        LogStockTakeValidated(stockTake.Id, adjusted.Count);

        // Broadcasts go out only once the adjustments are committed.
        foreach (var (item, before) in adjusted)
        {
            await BroadcastChangedAsync(item, StockMovementType.Adjustment, context, cancellationToken);
            if (StockRules.CrossesThreshold(before, item.Quantity, item.AlertThreshold))
            {
                LogThresholdCrossed(item.Id, item.Quantity, item.AlertThreshold);
                await _events.BroadcastAsync(new StockLow(Guid.NewGuid(), _clock.UtcNow, context.WorkstationId,
                    item.Id, item.Quantity, item.AlertThreshold), cancellationToken);
            }
        }

        return await LoadedTakeAsync(stockTake.Id, cancellationToken);
    }

    #endregion
}
