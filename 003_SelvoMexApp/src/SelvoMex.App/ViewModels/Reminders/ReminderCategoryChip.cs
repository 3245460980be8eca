using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// One item in the fixed category filter bar.
///
/// A <c>null</c> category represents the catch-all "All categories" chip.
/// Keeping the label separate from the category lets the displayed text be
/// refreshed when the UI language changes.
/// </summary>
public sealed partial class ReminderCategoryChip : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string labelText = string.Empty;

    /// <summary>
    /// Private, so every chip comes from CreateDefaults.
    /// </summary>
    private ReminderCategoryChip(ReminderCategory? category)
    {
        Category = category;
    }

    /// <summary>Selected category, or <c>null</c> for the catch-all chip.</summary>
    public ReminderCategory? Category { get; }

    /// <summary>
    /// Builds the fixed chip list for the category filter bar.
    ///
    /// The Tax chip is included only when the caller can see it.
    /// </summary>
    // canSeeTax gates the Tax chip; localization supplies the labels
    public static IReadOnlyList<ReminderCategoryChip> CreateDefaults(LocalizationService localization, bool canSeeTax)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // List order is display order. The "All categories" chip is first and is the only chip
        // that starts selected.
        List<ReminderCategoryChip> chips =
        [
            new ReminderCategoryChip(null) { IsSelected = true },
            new ReminderCategoryChip(ReminderCategory.Appointment),
            new ReminderCategoryChip(ReminderCategory.Other)
        ];

        // Tax sits between Other and StockExpiry, so the positions of the later chips shift with
        // canSeeTax.
        if (canSeeTax)
        {
            chips.Add(new ReminderCategoryChip(ReminderCategory.Tax));
        }

        chips.Add(new ReminderCategoryChip(ReminderCategory.StockExpiry));
        chips.Add(new ReminderCategoryChip(ReminderCategory.Insurance));

        // Labels are applied only after the list is complete, so the optional Tax chip gets its
        // text too. ApplyLabels can run again later when the language changes.
        foreach (var chip in chips)
        {
            chip.ApplyLabels(localization);
        }

        return chips;
    }

    /// <summary>Refreshes the chip label for the current UI language.</summary>
    // Delegates to ReminderText.FormatCategory for localized chip labels
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        LabelText = Category is { } category
            ? ReminderText.FormatCategory(localization, category)
            : localization.GetString("Reminders_Filter_AllCategories");
    }
}
