using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses
{
    /// <summary>
    /// One sub-nav chip: a category, or the leading <c>All</c> sentinel that clears the filter.
    /// </summary>
    /// <remarks>
    /// A chip carries its own caption and selection state so the sub-nav row is a flat list the
    /// XAML binds without converters.
    /// </remarks>
    public sealed partial class ExpenseCategoryChip : ObservableObject
    {
        /// <summary>
        /// A null category is the All sentinel. Id reads as null and IsSystem as false through it.
        /// </summary>
        private readonly ExpenseCategoryDto? _category;

        private ExpenseCategoryChip(ExpenseCategoryDto? category)
        {
            _category = category;
        }

        /// <summary>Gets the category id, or <see langword="null"/> for the <c>All</c> sentinel.</summary>
        public int? Id => _category?.Id;

        /// <summary>Gets the caption shown on the chip.</summary>
        [ObservableProperty]
        private string labelText = string.Empty;

        /// <summary>Gets or sets a value indicating whether this chip is the active filter.</summary>
        [ObservableProperty]
        private bool isSelected;

        /// <summary>Gets a value indicating whether this is a predefined category.</summary>
        public bool IsSystem => _category?.IsSystem ?? false;

        /// <summary>Builds the <c>All</c> chip that clears the category filter.</summary>
        /// <param name="localization">The source of the chip's caption.</param>
        /// <returns>The chip.</returns>
        public static ExpenseCategoryChip All(LocalizationService localization)
        {
            // Labels are applied before the chip is returned, so LabelText is never bound while
            // still an empty string.
            var chip = new ExpenseCategoryChip(null);
            chip.ApplyLabels(localization);
            return chip;
        }

        /// <summary>Builds the chip for a category.</summary>
        /// <param name="localization">The source of the chip's caption.</param>
        /// <param name="category">The category to wrap.</param>
        /// <returns>The chip.</returns>
        public static ExpenseCategoryChip From(LocalizationService localization, ExpenseCategoryDto category)
        {
            // This is the same order as All: the caption is resolved before the chip reaches the
            // view.
            var chip = new ExpenseCategoryChip(category);
            chip.ApplyLabels(localization);
            return chip;
        }

        /// <summary>Re-resolves the caption against the display language.</summary>
        /// <param name="localization">The language source.</param>
        public void ApplyLabels(LocalizationService localization)
        {
            // This is public so the owner can run it again on a language switch. Each call
            // overwrites LabelText and raises a change notification.
            ArgumentNullException.ThrowIfNull(localization);

            // The sentinel reads its own language key. A real category goes through FormatCategory
            // instead.
            LabelText = _category is null
                ? localization.GetString("Expenses_Filter_AllCategories")
                : ExpenseText.FormatCategory(localization, _category);
        }
    }
}
