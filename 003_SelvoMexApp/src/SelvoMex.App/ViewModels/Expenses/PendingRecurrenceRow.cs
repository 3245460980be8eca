using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses
{
    /// <summary>
    /// A pending recurrence ready to materialise, shaped for display: the amount and the
    /// date as strings the DataTemplate binds without any concatenation, plus the
    /// category name resolved against the language currently shown.
    /// </summary>
    public sealed partial class PendingRecurrenceRow : ObservableObject
    {
        private readonly PendingRecurrenceDto _dto;
        /// <summary>
        /// The map is keyed by the French label because this row finds its category by the label
        /// string it carries.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _categoryLabelsByFrench;

        /// <summary>
        /// These are observable so that re-running ApplyLabels after a language switch updates the
        /// bound text in place.
        /// </summary>
        [ObservableProperty]
        private string amountText = string.Empty;

        [ObservableProperty]
        private string categoryText = string.Empty;

        [ObservableProperty]
        private string dueDateText = string.Empty;

        private PendingRecurrenceRow(
            LocalizationService localization,
            PendingRecurrenceDto dto,
            IReadOnlyDictionary<string, string> categoryLabelsByFrench)
        {
            // The DTO is kept whole because ApplyLabels re-derives every display string from it on
            // each call.
            _dto = dto;
            _categoryLabelsByFrench = categoryLabelsByFrench;
            // This runs in the constructor so all three strings are filled before the row is first
            // bound.
            ApplyLabels(localization);
        }

        /// <summary>Gets the reminder id.</summary>
        public int ReminderId => _dto.ReminderId;

        /// <summary>Gets the template id.</summary>
        public int TemplateId => _dto.TemplateId;

        /// <summary>Gets the amount in cents.</summary>
        public long AmountTtcCts => _dto.AmountTtcCts;

        /// <summary>Gets the template's label.</summary>
        public string Label => _dto.Label;

        /// <summary>Shapes a pending recurrence for the binding layer.</summary>
        /// <param name="localization">The language source.</param>
        /// <param name="dto">The actionable row from the server.</param>
        /// <param name="categoryLabelsByFrench">French label → display label, for the category.</param>
        /// <returns>The shaped row.</returns>
        public static PendingRecurrenceRow From(
            LocalizationService localization,
            PendingRecurrenceDto dto,
            IReadOnlyDictionary<string, string> categoryLabelsByFrench)
        {
            ArgumentNullException.ThrowIfNull(localization);
            ArgumentNullException.ThrowIfNull(dto);
            ArgumentNullException.ThrowIfNull(categoryLabelsByFrench);

            return new PendingRecurrenceRow(localization, dto, categoryLabelsByFrench);
        }

        /// <summary>Re-resolves the displayed strings — called on switching the display language.</summary>
        /// <param name="localization">The language source.</param>
        public void ApplyLabels(LocalizationService localization)
        {
            ArgumentNullException.ThrowIfNull(localization);

            AmountText = ExpenseText.FormatAmountDa(localization, _dto.AmountTtcCts);
            DueDateText = ExpenseText.FormatDate(_dto.DueDate);
            // A label not found in the map is shown as the server sent it. The lookup always goes
            // through the map given at construction.
            CategoryText = _categoryLabelsByFrench.TryGetValue(_dto.CategoryLabel, out string? display)
                ? display
                : _dto.CategoryLabel;
        }
    }
}
