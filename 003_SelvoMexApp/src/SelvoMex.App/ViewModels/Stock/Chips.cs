using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Stock;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// One alert-filter chip's state: its fixed filter value plus a localized label. The chip set is
/// fixed at five (All + the four <see cref="StockAlertFilter"/> classes).
/// </summary>
public sealed partial class StockFilterChip : ObservableObject
{
    /// <summary>
    /// The private constructor keeps the chip set limited to what CreateDefaults builds.
    /// </summary>
    private StockFilterChip(StockAlertFilter filter)
    {
        Filter = filter;
    }

    public StockAlertFilter Filter { get; }

    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private string labelText = string.Empty;

    /// <summary>Builds the five fixed chips with labels applied and "All" selected.</summary>
    public static IReadOnlyList<StockFilterChip> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // Array order is display order. "All" comes first and is the only chip that starts
        // selected.
        var chips = new[]
        {
            new StockFilterChip(StockAlertFilter.All) { IsSelected = true },
            new StockFilterChip(StockAlertFilter.Low),
            new StockFilterChip(StockAlertFilter.OutOfStock),
            new StockFilterChip(StockAlertFilter.ExpiringSoon),
            new StockFilterChip(StockAlertFilter.Expired)
        };
        foreach (var chip in chips)
        {
            chip.ApplyLabels(localization);
        }
        return chips;
    }

    /// <summary>
    /// Public so a language change can relabel the existing chips in place, without swapping
    /// instances out from under a bound selection.
    /// </summary>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The resource key is built from the enum member name, for example
        // "Stock_Filter_OutOfStock". Renaming a member changes the key that is looked up.
        LabelText = localization.GetString($"Stock_Filter_{Filter}");
    }
}

/// <summary>
/// One row of the category dropdown: which category it filters by (<c>null</c> = every category)
/// plus a localized label. The set is fixed: All + the three lookup values.
/// </summary>
public sealed partial class StockCategoryOption : ObservableObject
{
    private StockCategoryOption(SelvoMex.Domain.Enums.StockItemCategory? category)
    {
        Category = category;
    }

    /// <summary><c>null</c> = no category filter (the "All" option).</summary>
    public SelvoMex.Domain.Enums.StockItemCategory? Category { get; }

    [ObservableProperty] private string labelText = string.Empty;

    /// <summary>Builds All + the three category options with labels applied.</summary>
    public static IReadOnlyList<StockCategoryOption> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The null "All" option must stay first: StockItemDialogViewModel drops it with Skip(1).
        var options = new[]
        {
            new StockCategoryOption(null),
            new StockCategoryOption(SelvoMex.Domain.Enums.StockItemCategory.Other),
            new StockCategoryOption(SelvoMex.Domain.Enums.StockItemCategory.Consumable),
            new StockCategoryOption(SelvoMex.Domain.Enums.StockItemCategory.Material)
        };
        foreach (var option in options)
        {
            option.ApplyLabels(localization);
        }
        return options;
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // Only the "All" option has a fixed key; real categories go through the shared category
        // formatter.
        LabelText = Category is { } category
            ? StockText.FormatCategory(localization, category)
            : localization.GetString("Stock_Category_All");
    }
}
