/*
 * Implements part of the stock service. It builds a period report from revenue and expense totals,
 * counts items under expiry watch, and records quantity movements on tracked entities. It also
 * closes linked reminders, validates item requests, finds duplicate names, maps rows to DTOs and
 * writes audit snapshots. Every method works through the shared `_db` context, `_clock` and
 * `_events`. `AppendMovement`, `CloseExpiryRemindersAsync` and `AddAudit` only stage changes in
 * `_db` and never call SaveChanges, so the movement, the new quantity, the reminder closure and
 * the audit rows persist together when the caller saves the context.
 */
using System.Globalization;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Services.Expenses;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Gestion des stocks (PRD-M10) (<c>≤ 300</c> LOC).
/// <para>Implémente RG-M10-001..017. Article et mouvement <b>dans la même transaction</b>
/// (la quantité = somme signée des mouvements — <see cref="StockRules.Apply"/>). Les montants
/// (coût unitaire, valeur du stock, arbitrage marge/recette vs. dépense) sont des <b>centimes entiers</b>
/// groupés sur M09 (<see cref="ExpenseLedger"/>). Quantité, seuil et inventaire restent des décimaux.</para>
/// </summary>
public sealed partial class StockService : IStockService
{
    /// <inheritdoc />
    public async Task<StockOperationResult<StockPeriodReportDto>> GetPeriodReportAsync(DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default)
    {
        // Only an inverted range is rejected, before any query runs; `fromDate == toDate` is
        // accepted as a single-day report.
        if (fromDate > toDate) return Invalid<StockPeriodReportDto>("ERR-M10-08");

        // The four ledger queries share one DbContext, which does not allow concurrent operations,
        // so each is awaited before the next starts.
        var revenueCts = await StockLedger.SumRevenueAsync(_db, fromDate, toDate, cancellationToken);
        var expenses = await ExpenseLedger.SumPeriodAsync(_db, fromDate, toDate, cancellationToken);
        var byCategory = await ExpenseLedger.SumByCategoryAsync(_db, fromDate, toDate, cancellationToken);
        var byMethod = await StockLedger.SumRevenueByMethodAsync(_db, fromDate, toDate, cancellationToken);

        // Net is revenue minus the TTC expense total, e.g. 150000 − 42000 = 108000 cents; it goes
        // negative when expenses exceed revenue, and each method group's stored value is cast back
        // to `PaymentMethod`.
        var report = new StockPeriodReportDto(
            fromDate, toDate,
            RevenueCts: revenueCts,
            ExpenseCts: expenses.TotalTtcCts,
            NetCts: revenueCts - expenses.TotalTtcCts,
            ExpensesByCategory: [.. byCategory.Select(g => new ExpenseBreakdownDto(g.Id, g.Label, g.AmountCts, g.LineCount))],
            RevenuesByMethod: [.. byMethod.Select(m => new MethodTotalDto((PaymentMethod)m.Method, m.AmountCts, m.LineCount))]);
        return new StockOperationResult<StockPeriodReportDto>(StockOperationStatus.Success, report);
    }

    /// <inheritdoc />
    public async Task<int> FlagExpiringAsync(CancellationToken cancellationToken = default)
    {
        // "Today" is taken from the UTC clock, so the expiry boundary moves at UTC midnight rather
        // than local midnight.
        var today = DateOnly.FromDateTime(_clock.UtcNow);
        var leadDays = await GetExpiryLeadDaysAsync(cancellationToken);
        // Périmés ET « bientôt » sont sous surveillance ; la cloche M12 (FR20) vit côté Gateway.
        var flagged = await _db.StockItems.AsNoTracking()
            .Where(i => i.IsActive && i.ExpiryDate != null && i.ExpiryDate <= today.AddDays(leadDays))
            .OrderBy(i => i.ExpiryDate).ToListAsync(cancellationToken);
        // The query keeps every active item with `ExpiryDate <= today + leadDays`. With today on
        // the 10th and leadDays = 7, items expiring on the 17th or earlier are counted, already
        // expired ones included, and an item expiring on the 18th is not; only the count is used.
        LogExpiryWatched(flagged.Count, leadDays);
        return flagged.Count;
    }

    /// <summary>
    /// Adds a movement row, applies the signed quantity to the item through `StockRules.Apply` and
    /// stamps the item; `item` must be tracked by `_db` for the new quantity to be saved.
    /// </summary>
    private void AppendMovement(
        SelvoMex.Domain.Entities.StockItem item,
        StockMovementType type,
        double quantity,
        DateTime movedAt,
        string? notes,
        StockActionContext context)
    {
        var movement = new StockMovement
        {
            StockItemId = item.Id,
            Type = type,
            Quantity = quantity,
            MovedAt = movedAt,
            Notes = notes,
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId
        };
        // Only staged here: the movement insert and the item update are committed by the same
        // SaveChanges, keeping the quantity equal to the sum of its movements.
        _db.StockMovements.Add(movement);

        // Captured before `Apply` overwrites the quantity, so the audit row can hold both the old
        // and the new value.
        var previousQuantity = item.Quantity;
        item.Quantity = StockRules.Apply(item.Quantity, type, quantity);
        item.UpdatedAtUtc = _clock.UtcNow;
        item.UpdatedByUserId = context.UserId;
        AddAudit(StockItemLinkType, item.Id, MovementAction, context,
            Snapshot(new { previousQuantity }),
            Snapshot(new { newQuantity = item.Quantity, type, quantity, notes }));
    }

    /// <summary>Clôture le(s) rappel(s) <c>LinkedEntityType = StockItem</c> orphelin(s) (RG-M10-010) — read-only sur <c>Reminders</c>.</summary>
    private async Task CloseExpiryRemindersAsync(int stockItemId, CancellationToken cancellationToken)
    {
        // Loaded with tracking (no `AsNoTracking`), so setting `IsDone` below is written by the
        // caller's SaveChanges; when no reminder is open the loop does nothing.
        var reminders = await _db.Reminders.Where(r =>
            r.LinkedEntityType == StockItemLinkType && r.LinkedEntityId == stockItemId && !r.IsDone).ToListAsync(cancellationToken);
        foreach (var reminder in reminders)
        {
            reminder.IsDone = true;
            reminder.UpdatedAtUtc = _clock.UtcNow;
        }
    }

    /// <summary>
    /// Returns null when the request is acceptable and an Invalid result otherwise. Blank or
    /// whitespace-only name or unit gives ERR-M10-02. A negative threshold, cost or initial
    /// quantity gives ERR-M10-03. Zero passes, and a null `UnitCostCts` does not match `is &lt; 0`.
    /// </summary>
    private static StockOperationResult<StockItemDetailDto>? Validate(SaveStockItemRequest request)
    {
        if (Normalize(request.Name) is null || Normalize(request.Unit) is null)
            return Invalid<StockItemDetailDto>("ERR-M10-02");
        if (request.AlertThreshold < 0 || request.UnitCostCts is < 0 || request.InitialQuantity < 0)
            return Invalid<StockItemDetailDto>("ERR-M10-03");
        return null;
    }

    /// <summary>
    /// Returns the stored name of another item that matches `name` case-insensitively, or null.
    /// With `currentItemId` null every item is compared; otherwise the item itself is excluded.
    /// Because `%` and `_` are escaped and no wildcard is added, this is an exact case-insensitive
    /// match, e.g. "gel" matches "GEL" but not "Gel 50".
    /// </summary>
    private async Task<string?> FindConflictingNameAsync(string name, int? currentItemId, CancellationToken cancellationToken)
    {
        var pattern = EscapeLikePattern(name);
        return await _db.StockItems.AsNoTracking()
            .Where(i => (currentItemId == null || i.Id != currentItemId)
                && EF.Functions.ILike(i.Name, pattern, "\\"))
            .Select(i => i.Name)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private static StockItemRowDto ToRow(StockItemProjection item, DateOnly today, int leadDays)
    {
        // The decimal cost is converted to integer cents. A null cost leaves the row unvalued
        // (`IsValued` false), and `LineValueCts` receives null.
        var unitCostCts = item.UnitCost is { } cost ? ExpenseLedger.ToCts(cost) : (long?)null;
        return new StockItemRowDto(
            Id: item.Id,
            Name: item.Name,
            Category: item.Category,
            Unit: item.Unit,
            Quantity: item.Quantity,
            AlertThreshold: item.AlertThreshold,
            ExpiryDate: item.ExpiryDate,
            UnitCostCts: unitCostCts,
            ValueCts: StockRules.LineValueCts(item.Quantity, unitCostCts),
            IsValued: unitCostCts != null,
            IsLow: StockRules.IsLow(item.Quantity, item.AlertThreshold),
            IsOutOfStock: StockRules.IsOutOfStock(item.Quantity),
            IsExpired: StockRules.IsExpired(item.ExpiryDate, today),
            IsExpiringSoon: StockRules.IsExpiringSoon(item.ExpiryDate, today, leadDays),
            IsActive: item.IsActive);
    }

    /// <summary>Détail top-level (Source of Truth §4.2 — les sous-listes <c>Movements</c>/<c>Lines</c> sont exclues). Mutations re-fetchent via ce chemin.</summary>
    private async Task<StockItemDetailDto?> LoadDetailAsync(int stockItemId, CancellationToken cancellationToken)
    {
        // Uses the same UTC day and lead-day setting as `FlagExpiringAsync`, so the expired and
        // expiring flags on the detail agree with the watch count.
        var today = DateOnly.FromDateTime(_clock.UtcNow);
        var leadDays = await GetExpiryLeadDaysAsync(cancellationToken);
        var item = await _db.StockItems.AsNoTracking()
            .Where(i => i.Id == stockItemId)
            .Select(i => new StockItemProjection(i.Id, i.Name, i.Category, i.Unit, i.Quantity, i.AlertThreshold,
                i.ExpiryDate, i.UnitCost, i.IsActive))
            .FirstOrDefaultAsync(cancellationToken);
        // The detail carries an empty movement list; a missing id yields null, which `LoadedAsync`
        // turns into NotFound.
        return item == null ? null : new StockItemDetailDto(ToRow(item, today, leadDays), []);
    }

    private sealed partial record StockItemProjection(int Id, string Name, StockItemCategory Category, string Unit, double Quantity,
        double AlertThreshold, DateOnly? ExpiryDate, decimal? UnitCost, bool IsActive);

    private async Task<StockOperationResult<StockTakeDto>> LoadedTakeAsync(int stockTakeId, CancellationToken cancellationToken)
    {
        var dto = await ProjectTakeAsync(_db, stockTakeId, cancellationToken);
        return dto == null
            ? NotFound<StockTakeDto>()
            : new StockOperationResult<StockTakeDto>(StockOperationStatus.Success, dto);
    }

    private async Task<StockOperationResult<StockItemDetailDto>> LoadedAsync(int stockItemId, CancellationToken cancellationToken)
    {
        var detail = await LoadDetailAsync(stockItemId, cancellationToken);
        return detail == null
            ? NotFound<StockItemDetailDto>()
            : new StockOperationResult<StockItemDetailDto>(StockOperationStatus.Success, detail);
    }

    private async Task<int> GetExpiryLeadDaysAsync(CancellationToken cancellationToken)
    {
        // A missing key, unparsable text or a value ≤ 0 falls back to `FallbackExpiryLeadDays`,
        // e.g. "14" gives 14 while "0", "-3" or "abc" give the fallback.
        var raw = await _db.Settings.AsNoTracking().Where(s => s.Key == ExpiryLeadKey).Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed : FallbackExpiryLeadDays;
    }

    /// <summary>
    /// The event reads `item.Quantity` as it stands at call time, so calling it before
    /// `AppendMovement` would broadcast the old quantity.
    /// </summary>
    private Task BroadcastChangedAsync(SelvoMex.Domain.Entities.StockItem item, StockMovementType type, StockActionContext context, CancellationToken cancellationToken)
        => _events.BroadcastAsync(new StockChanged(Guid.NewGuid(), _clock.UtcNow, context.WorkstationId, item.Id, item.Quantity, type), cancellationToken);

    /// <summary>
    /// The entity id is written with the invariant culture so audit ids never carry
    /// culture-specific formatting.
    /// </summary>
    private void AddAudit(string entityType, int entityId, string action, StockActionContext context, string? beforeJson = null, string? afterJson = null)
        => _db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            BeforeJson = beforeJson,
            AfterJson = afterJson,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow
        });

    /// <summary>
    /// Web defaults give camelCase property names in every audit snapshot; the single static
    /// instance is reused for all serialisations.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJsonOptions = new(JsonSerializerDefaults.Web);

    private static string Snapshot<TState>(TState state) => JsonSerializer.Serialize(state, AuditJsonOptions);

    /// <summary>
    /// The cost is recorded in cents, matching the integer-cents convention used for amounts
    /// elsewhere in this service.
    /// </summary>
    private static string SnapshotItem(SelvoMex.Domain.Entities.StockItem item) => Snapshot(new
    {
        item.Name,
        item.Category,
        item.Unit,
        item.Quantity,
        item.AlertThreshold,
        item.ExpiryDate,
        UnitCostCts = item.UnitCost is { } cost ? ExpenseLedger.ToCts(cost) : (long?)null,
        item.IsActive
    });

    /// <summary>
    /// The line count is passed in by the caller rather than read from the take.
    /// </summary>
    private static string SnapshotTake(StockTake take, int lineCount) => Snapshot(new
    {
        take.TakeDate,
        take.Status,
        take.Notes,
        LineCount = lineCount
    });

    /// <summary>
    /// Failure results carry `default` as payload, so callers must check the status before using
    /// the value.
    /// </summary>
    private static StockOperationResult<T> Invalid<T>(string errorCode, string? argument = null)
        => new(StockOperationStatus.Invalid, default, errorCode, argument);

    private static StockOperationResult<T> Conflict<T>(string? errorCode = null, string? argument = null)
        => new(StockOperationStatus.Conflict, default, errorCode, argument);

    private static StockOperationResult<T> NotFound<T>() => new(StockOperationStatus.NotFound);

    /// <summary>
    /// Trims surrounding whitespace; null, empty or whitespace-only input becomes null, which
    /// `Validate` treats as missing.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// At most four decimals with trailing zeros dropped and a dot separator: 2.5 gives "2.5", 3.0
    /// gives "3", and 1.23456 gives "1.2346".
    /// </summary>
    private static string FormatQuantity(double quantity)
        => quantity.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The backslash is doubled first, otherwise the backslashes inserted for `%` and `_` would be
    /// doubled too. For example, `Gel_50%` becomes `Gel\_50\%`, matching those characters literally
    /// under the escape character used in `FindConflictingNameAsync`.
    /// </summary>
    private static string EscapeLikePattern(string value) => value
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("%", "\\%", StringComparison.Ordinal)
        .Replace("_", "\\_", StringComparison.Ordinal);

    #region LoggerMessage (EventId 6001..6099)

    /// <summary>
    /// Source-generated logging methods; the event ids stay within the 6001..6099 range reserved
    /// for this service.
    /// </summary>
    [LoggerMessage(EventId = 6001, Level = LogLevel.Information, Message = "Article {StockItemId} « {Name} » créé, quantité initiale {Quantity}")]
    private partial void LogItemCreated(int stockItemId, string name, double quantity);

    [LoggerMessage(EventId = 6002, Level = LogLevel.Information, Message = "Article {StockItemId} modifié")]
    private partial void LogItemUpdated(int stockItemId);

    [LoggerMessage(EventId = 6003, Level = LogLevel.Information, Message = "Article {StockItemId} actif = {IsActive} (RG-M10-017)")]
    private partial void LogItemActivated(int stockItemId, bool isActive);

    [LoggerMessage(EventId = 6004, Level = LogLevel.Information, Message = "Mouvement {Type} de {Quantity} sur l'article {StockItemId} : quantité {NewQuantity}")]
    private partial void LogMovement(int stockItemId, StockMovementType type, double quantity, double newQuantity);

    [LoggerMessage(EventId = 6005, Level = LogLevel.Information, Message = "Article {StockItemId} passe sous son seuil : {Quantity} ≤ {Threshold} (RG-M10-006)")]
    private partial void LogThresholdCrossed(int stockItemId, double quantity, double threshold);

    [LoggerMessage(EventId = 6006, Level = LogLevel.Information, Message = "Inventaire {StockTakeId} démarré sur {LineCount} article(s)")]
    private partial void LogStockTakeStarted(int stockTakeId, int lineCount);

    [LoggerMessage(EventId = 6007, Level = LogLevel.Information, Message = "Inventaire {StockTakeId} : {LineCount} comptage(s) enregistré(s)")]
    private partial void LogCountsSaved(int stockTakeId, int lineCount);

    [LoggerMessage(EventId = 6008, Level = LogLevel.Information, Message = "Inventaire {StockTakeId} validé : {AdjustmentCount} régularisation(s) (RG-M10-014)")]
    private partial void LogStockTakeValidated(int stockTakeId, int adjustmentCount);

    /// <summary>
    /// Logged at Warning, unlike the other stock events, since the take ends without producing any
    /// movement.
    /// </summary>
    [LoggerMessage(EventId = 6009, Level = LogLevel.Warning, Message = "Inventaire {StockTakeId} abandonné, aucun mouvement généré")]
    private partial void LogStockTakeCancelled(int stockTakeId);

    [LoggerMessage(EventId = 6010, Level = LogLevel.Information, Message = "{ItemCount} article(s) sous surveillance de péremption, préavis {LeadDays} j (RG-M10-009)")]
    private partial void LogExpiryWatched(int itemCount, int leadDays);

    #endregion
}
