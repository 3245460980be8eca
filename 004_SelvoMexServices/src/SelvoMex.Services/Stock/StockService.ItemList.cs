/*
 * Builds the stock list view by narrowing stock items by active state, optional category, a
 * case-insensitive name substring and one alert filter. It then projects them in name order and
 * turns each into a row using today's date and the expiry lead days. The alert count covers only
 * the listed rows, while the valuation is read from the database without any of these filters.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Stock;

public sealed partial class StockService : IStockService
{
    #region List

    /// <inheritdoc />
    public async Task<StockListDto> GetListAsync(string? query = null, StockItemCategory? category = null, StockAlertFilter filter = StockAlertFilter.All, bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var today = _clock.Today;
        var leadDays = await GetExpiryLeadDaysAsync(cancellationToken);

        var baseQuery = _db.StockItems.AsNoTracking();
        if (!includeInactive)
        {
            baseQuery = baseQuery.Where(i => i.IsActive);
        }

        if (category is { } wanted)
        {
            baseQuery = baseQuery.Where(i => (int)i.Category == (int)wanted);
        }

        var normalizedQuery = Normalize(query);
        if (normalizedQuery is not null)
        {
            // EF.Functions.ILike with an explicit '\' escape makes the SQL wildcards inert: '%', '_', and
            // the backslash itself are escaped in the caller-supplied term before it is wrapped in '%...%'.
            var pattern = "%" + EscapeLikePattern(normalizedQuery) + "%";
            baseQuery = baseQuery.Where(i => EF.Functions.ILike(i.Name, pattern, "\\"));
        }

        // Quantities are doubles, so comparisons allow a tiny tolerance: quantity 4.9999999999
        // against threshold 5 still counts as low. Requiring a threshold above epsilon keeps items
        // with a zero threshold out of the low filter.
        double epsilon = 1e-9;
        // With a lead of 7 days, expiring soon means expiry after today and no later than today
        // plus 7, while expiry on today itself falls under expired.
        var horizon = today.AddDays(leadDays);

        var filtered = filter switch
        {
            StockAlertFilter.Low => baseQuery.Where(i => i.AlertThreshold > epsilon && i.Quantity <= i.AlertThreshold + epsilon),
            StockAlertFilter.OutOfStock => baseQuery.Where(i => i.Quantity <= epsilon),
            StockAlertFilter.Expired => baseQuery.Where(i => i.ExpiryDate != null && i.ExpiryDate <= today),
            StockAlertFilter.ExpiringSoon => baseQuery.Where(i => i.ExpiryDate != null && i.ExpiryDate > today && i.ExpiryDate <= horizon),
            _ => baseQuery
        };

        var rawItems = await filtered
            .OrderBy(i => i.Name)
            .Select(i => new StockItemProjection(
                i.Id,
                i.Name,
                i.Category,
                i.Unit,
                i.Quantity,
                i.AlertThreshold,
                i.ExpiryDate,
                i.UnitCost,
                i.IsActive))
            .ToListAsync(cancellationToken);

        var valuation = await StockLedger.SumValuationAsync(_db, cancellationToken);

        var items = rawItems.ConvertAll(p => ToRow(p, today, leadDays));

        // Counts rows with any alert flag, so an item both low and expiring soon adds one, not
        // two.
        int alertCount = items.Count(r => r.IsLow || r.IsOutOfStock || r.IsExpired || r.IsExpiringSoon);

        return new StockListDto(items, items.Count, alertCount, valuation.ValuationCts, valuation.UnvaluedCount);
    }

    #endregion
}
