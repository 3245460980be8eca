using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.EntityFrameworkCore;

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
public sealed partial class StockService(IStockRepository repo, SelvoMexDbContext db, IEventBroadcaster events,
    IRoomFeatureSettings roomSettings, IAppClock clock, ILoggerFactory loggers) : IStockService
{
    private readonly IStockRepository _repo = repo;
    private readonly SelvoMexDbContext _db = db;
    private readonly IEventBroadcaster _events = events;
    private readonly IRoomFeatureSettings _roomSettings = roomSettings;
    private readonly IAppClock _clock = clock;
    private readonly global::Microsoft.Extensions.Logging.ILogger _logger =
        loggers.CreateLogger("Stock.Service");

    // The Items panel's default StockItem list sort (spec PF-3-9-7) —
    // `createdAtUtc` is server-authored at insert and never edited, so "descending" is
    // newest-first; `id` breaks any tie deterministically (the seed inserts in one statement).
    private static readonly Func<IQueryable<StockItem>, IOrderedQueryable<StockItem>> NewestFirst =
        static q => q.OrderByDescending(i => i.CreatedAtUtc).ThenByDescending(i => i.Id);

    #region Amendment S5 — consumption of actes

    public async Task<IReadOnlyList<GroupedConsumption>> GetConsumptionAsync(DateTime from, DateTime to,
        CancellationToken cancellationToken = default)
    {
        var range = await _repo.ConsumedActeStockItemIdsAsync(from, to, cancellationToken);
        if (range.Count == 0)
        {
            return Array.Empty<GroupedConsumption>();
        }

        var itemIds = range.ConvertAll(r => r.StockItemId);
        var items = (await _repo.GetItemsAsync(itemIds, cancellationToken))
            .ToDictionary(i => i.Id);
        // Every touched item gets a row, even a ghost with no surviving taxonomy — that's the whole point
        // (specs PF-3-8-5, PF-3-8-7).
        return itemIds.GroupBy(id => items.TryGetValue(id, out var i) ? i.TaxonomyId : null)
            .Select(g => new GroupedConsumption(g.Key, g.Count()))
            .OrderBy(g => g.TaxonomyId.HasValue ? 0 : 1) // the (sans) group first, then named taxonomies
            .ThenByDescending(g => g.Items).ToList();
    }

    #endregion

    #region Amendment L4 — frequent products by period

    public async Task<StockOperationResult<IReadOnlyList<FrequentProductRow>>> GetFrequentAsync(
        DateTime from, DateTime to, CancellationToken cancellationToken = default)
    {
        var window = await _repo.GetFrequentConsumptionAsync(from, to, cancellationToken);
        if (window.Count == 0)
        {
            return new StockOperationResult<IReadOnlyList<FrequentProductRow>>(
                StockOperationOutcome.Success, Value: Array.Empty<FrequentProductRow>());
        }

        // One batched item read; a ghost (no taxonomy any more) is returned with a null
        // `TaxonomyId` so the caller groups it under the synthetic `(sans)` row (spec PF-8-1-3).
        var items = (await _repo.GetItemsAsync(window.Keys, cancellationToken)).ToDictionary(i => i.Id);
        var rows = new List<FrequentProductRow>(window.Count);
        foreach (var pair in window)
        {
            items.TryGetValue(pair.Key, out var item);
            rows.Add(new FrequentProductRow(pair.Key, item?.TaxonomyId, pair.Value.PerformedCount,
                pair.Value.TotalQuantity));
        }

        // The panel's default order — taxonomy then popularity (spec PF-8-1-3).
        rows.Sort(static (a, b) =>
        {
            int byTaxonomy = Nullable.Compare(a.TaxonomyId, b.TaxonomyId);
            return byTaxonomy != 0 ? byTaxonomy : -a.PerformedCount.CompareTo(b.PerformedCount);
        });
        return new StockOperationResult<IReadOnlyList<FrequentProductRow>>(StockOperationOutcome.Success,
            Value: rows);
    }

    #endregion

    #region Reads

    // ---- Items ---------------------------------------------------------------

    public Task<PagedResult<StockItem>> SearchItemsAsync(StockItemQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The screen's ONLY default order is createdAtUtc descending (spec PF-3-9-6).
        return _repo.SearchItemsAsync(query, NewestFirst, cancellationToken);
    }

    public Task<StockItem?> GetItemAsync(int id, CancellationToken cancellationToken = default) =>
        _repo.GetItemAsync(id, cancellationToken);

    // ---- Alerts ----------------------------------------------------------------

    public Task<int> GetAlertCountAsync(CancellationToken cancellationToken = default) =>
        _repo.CountAlertItemsAsync(cancellationToken);

    // ---- EntryPrice (exact by construction — Invariant-20) ---------------------

    public Task<StockOperationResult<decimal>> ComputeEntryPriceAsync(int stockItemId,
        CancellationToken cancellationToken = default) => EntryPriceResultAsync(stockItemId, cancellationToken);

    // ---- Stock takes (spec PF-3-9-3 → PF-3-9-10) ---------------------------------

    public Task<PagedResult<StockTake>> SearchStockTakesAsync(StockTakeQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var range = StockRules.DateInclusiveUpperBound(query.From, query.To);
        return _repo.SearchStockTakesAsync(query with {
                From = range.lower,
                To = range.upperExclusive
            }, cancellationToken);
    }

    public async Task<StockOperationResult<StockTake>> GetStockTakeAsync(int id,
        CancellationToken cancellationToken = default)
    {
        var stockTake = await _repo.GetStockTakeAsync(id, cancellationToken);
        return stockTake is null
            ? new(StockOperationOutcome.NotFound, SelvoMexErrorCatalog.Find(SelvoMexErrorCodes.Any404UserFacing))
            : new(StockOperationOutcome.Success, Value: stockTake);
    }

    #endregion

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

        if (stockTake.Status != StockTakeStatus.InProgress)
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
            Snapshot(new { Status = StockTakeStatus.InProgress }),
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
