/*
 * Turns one StockItemRowDto into an immutable display row: raw fields are copied for styling
 * triggers, text columns are built through StockText helpers and LocalizationService, and a badge
 * list is attached. Construction only goes through From, which null-checks both arguments before
 * the private constructor reads them. Absent values (no threshold, no unit cost, an unvalued line)
 * all render as the localized dash via OrDash with null. BuildBadges picks at most one stock-state
 * badge and one expiry badge, plus an inactive badge, so a row carries zero to three badges.
 */
using System.Collections.Generic;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// One held-stock line, pre-formatted by its owning VM. The Category and the four alert flags are
/// kept raw for row restyling; the formatted strings and <see cref="Badges"/> cover the
/// DataGrid needs. Immutable.
/// </summary>
public sealed class StockRow
{
    private StockRow(LocalizationService localization, StockItemRowDto dto)
    {
        Id = dto.Id;
        Category = dto.Category;
        Quantity = dto.Quantity;
        AlertThreshold = dto.AlertThreshold;
        ExpiryDate = dto.ExpiryDate;
        UnitCostCts = dto.UnitCostCts;
        ValueCts = dto.ValueCts;
        IsValued = dto.IsValued;
        IsLow = dto.IsLow;
        IsOutOfStock = dto.IsOutOfStock;
        IsExpired = dto.IsExpired;
        IsExpiringSoon = dto.IsExpiringSoon;
        IsActive = dto.IsActive;
        Name = dto.Name;
        Unit = dto.Unit;

        CategoryText = StockText.FormatCategory(localization, dto.Category);
        QuantityText = StockText.FormatQuantity(dto.Quantity);
        // No threshold authored (0.0) → dash.
        ThresholdText = dto.AlertThreshold > 0 ? StockText.FormatQuantity(dto.AlertThreshold) : StockText.OrDash(localization, null);
        ExpiryText = StockText.FormatDate(localization, dto.ExpiryDate);
        // Any non-null cost is formatted, including 0, so a zero cost shows as an amount while a
        // missing cost shows as the dash.
        UnitCostText = dto.UnitCostCts is { } cost ? StockText.FormatAmountDa(localization, cost) : StockText.OrDash(localization, null);
        // The IsValued flag, not ValueCts, decides between amount and dash; an unvalued line shows
        // the dash whatever ValueCts holds.
        ValueText = dto.IsValued ? StockText.FormatAmountDa(localization, dto.ValueCts) : StockText.OrDash(localization, null);
        Badges = BuildBadges(localization, dto);
    }

    // ── Raw ─────────────────────────────────────────────────────────
    public int Id { get; }
    public StockItemCategory Category { get; }
    public double Quantity { get; }
    public double AlertThreshold { get; }
    public DateOnly? ExpiryDate { get; }
    public long? UnitCostCts { get; }
    public long ValueCts { get; }
    public bool IsValued { get; }
    public bool IsLow { get; }
    public bool IsOutOfStock { get; }
    public bool IsExpired { get; }
    public bool IsExpiringSoon { get; }
    public bool IsActive { get; }
    /// <summary>
    /// Derived on each read from the four copied flags, so it is true when any one of them is set.
    /// </summary>
    public bool HasAlert => IsLow || IsOutOfStock || IsExpired || IsExpiringSoon;

    // ── Formatted, for the DataGrid ─────────────────────────────────
    public string Name { get; }
    public string Unit { get; }
    public string CategoryText { get; }
    public string QuantityText { get; }
    public string ThresholdText { get; }
    public string ExpiryText { get; }
    public string UnitCostText { get; }
    public string ValueText { get; }

    /// <summary>Alert/status chips to render under the name, in priority order (stock state, expiry, inactive).</summary>
    public IReadOnlyList<StockBadge> Badges { get; }

    public static StockRow From(LocalizationService localization, StockItemRowDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new StockRow(localization, dto);
    }

    private static List<StockBadge> BuildBadges(LocalizationService localization, StockItemRowDto dto)
    {
        // Capacity 3 matches the most badges the rules below can add: one stock-state, one expiry,
        // one inactive.
        var badges = new List<StockBadge>(3);
        // Out-of-stock wins over low: a row flagged both gets only the OutOfStock badge, never two
        // Danger stock chips.
        if (dto.IsOutOfStock) badges.Add(new StockBadge(localization.GetString("Stock_Badge_OutOfStock"), StockBadgeTone.Danger));
        else if (dto.IsLow) badges.Add(new StockBadge(localization.GetString("Stock_Badge_Low"), StockBadgeTone.Danger));

        // Expired likewise wins over expiring soon; expired shows as Danger, expiring soon only as
        // Warning.
        if (dto.IsExpired) badges.Add(new StockBadge(localization.GetString("Stock_Badge_Expired"), StockBadgeTone.Danger));
        else if (dto.IsExpiringSoon) badges.Add(new StockBadge(localization.GetString("Stock_Badge_ExpiringSoon"), StockBadgeTone.Warning));

        // Added last, so the inactive chip always trails the alert chips in display order.
        if (!dto.IsActive) badges.Add(new StockBadge(localization.GetString("Stock_Badge_Inactive"), StockBadgeTone.Neutral));
        return badges;
    }
}

/// <summary>A single alert/status chip: its display text (already localized) and semantic tone.</summary>
public sealed record StockBadge(string Text, StockBadgeTone Tone);
