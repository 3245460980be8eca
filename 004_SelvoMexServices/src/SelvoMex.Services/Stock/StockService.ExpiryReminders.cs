using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Stock item catalogue (spec-stock).
/// </summary>
public sealed partial class StockService : IStockService
{
    /// <summary>The only reminder link type Stock defines — the rule's LinkedEntityType is this string (§8).</summary>
    public const string StockItemLinkType = "StockItem";

    /// <summary>
    /// Recomputes the stock-expiry rule's Reminder rows (§8): upsert one per active item with an expiry date;
    /// soft-retire (IsDone) rows whose item no longer qualifies. Touches no other link type's
    /// rows. Idempotent. Returns the number of qualifying items.
    /// </summary>
    public async Task<int> ReconcileExpiryRemindersAsync(CancellationToken cancellationToken = default)
    {
        // The current lead-day setting is copied onto every reminder touched here, so changing the
        // setting takes effect at the next reconcile.
        var leadDays = await GetExpiryLeadDaysAsync(cancellationToken);

        var candidates = await _db.StockItems.AsNoTracking()
            .Where(i => i.IsActive && i.ExpiryDate != null)
            .Select(i => new { i.Id, i.Name, ExpiryDate = i.ExpiryDate!.Value })
            .ToListAsync(cancellationToken);

        var candidateIds = candidates.ConvertAll(c => c.Id);

        // Every open stock-item Reminder, plus any (done or not) watching a current candidate, so a
        // retired row is revived by the upsert instead of being duplicated (§8).
        var stockReminders = await _db.Reminders
            .Where(r => r.LinkedEntityType == StockItemLinkType
                        && r.LinkedEntityId != null
                        && (!r.IsDone || candidateIds.Contains(r.LinkedEntityId!.Value)))
            .ToListAsync(cancellationToken);

        // If an item has several reminders, TryAdd keeps the first one loaded. The extra rows for
        // an item that still qualifies are neither refreshed nor retired.
        var stockRemindersByItemId = new Dictionary<int, Reminder>();
        foreach (var r in stockReminders)
        {
            stockRemindersByItemId.TryAdd(r.LinkedEntityId!.Value, r);
        }

        foreach (var c in candidates)
        {
            // A matching reminder is reused even when it is done: it is reopened and given the
            // item's current name and expiry date.
            if (stockRemindersByItemId.TryGetValue(c.Id, out var reminder))
            {
                reminder.Title = c.Name;
                reminder.DueDate = c.ExpiryDate;
                reminder.LeadDays = leadDays;
                reminder.IsDone = false;
                reminder.IsActive = true;
                reminder.UpdatedAtUtc = _clock.UtcNow;
            }
            else
            {
                _db.Reminders.Add(new Reminder
                {
                    Category = ReminderCategory.StockExpiry,
                    Title = c.Name,
                    DueDate = c.ExpiryDate,
                    LeadDays = leadDays,
                    LinkedEntityType = StockItemLinkType,
                    LinkedEntityId = c.Id,
                    CreatedAtUtc = _clock.UtcNow,
                });
            }
        }

        // A loaded reminder is stale when its item is no longer active or no longer has an expiry
        // date. Done rows for such items are never loaded, so they are left untouched.
        var stillWatched = candidateIds.ToHashSet();
        foreach (var staleReminder in stockReminders.Where(r => !stillWatched.Contains(r.LinkedEntityId!.Value)))
        {
            staleReminder.IsDone = true;
            staleReminder.UpdatedAtUtc = _clock.UtcNow;
        }

        await _db.SaveChangesAsync(cancellationToken);
        // The return value counts qualifying items, not rows changed, so an unchanged rerun
        // returns the same number.
        if (candidates.Count > 0) LogExpiryWatched(candidates.Count, leadDays);
        return candidates.Count;
    }
}
