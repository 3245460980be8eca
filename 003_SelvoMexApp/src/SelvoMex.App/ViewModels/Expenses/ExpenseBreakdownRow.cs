using System;
using System.Collections.Generic;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses
{
    /// <summary>
    /// One category of the breakdown, shaped for display: the caption plus the finished total.
    /// The amount string is computed here, against the shared <see cref="LocalizationService"/>, so the
    /// DataTemplate binds against strings and never concatenates a digit inside XAML source — the same
    /// discipline <see cref="ExpenseRow"/> holds.
    /// </summary>
    /// <remarks>
    /// Nothing is invented: the lines counted and the total are exactly what the breakdown endpoint
    /// returned.
    /// </remarks>
    public sealed class ExpenseBreakdownRow
    {
        /// <summary>
        /// categoryLabels may be null on this path. In that case every caption falls back to the
        /// label the wire carries.
        /// </summary>
        private ExpenseBreakdownRow(
            LocalizationService localization,
            ExpenseBreakdownDto dto,
            IReadOnlyDictionary<int, string>? categoryLabels)
        {
            Id = dto.Id;
            // The amount is formatted once, here. There is no ApplyLabels on this row, so a later
            // language switch does not change this string.
            Amount = ExpenseText.FormatAmountDa(localization, dto.AmountCts);
            LineCount = dto.LineCount;

            // The caption is the category's language string, the same key the chips read; the label the
            // wire carries — e.g. "Non categorisé" — is shown only when the id is not on file.
            Caption = categoryLabels is not null
                      && categoryLabels.TryGetValue(dto.Id, out string? label)
                ? label
                : dto.Label;
        }

        /// <summary>Gets the category id, for telling the no-category bucket (0) from a real category.</summary>
        public int Id { get; }

        /// <summary>Gets the caption, already in the display language, ready to bind.</summary>
        public string Caption { get; }

        /// <summary>Gets the total, already a money string, ready to bind.</summary>
        public string Amount { get; }

        /// <summary>Gets the number of ledger lines the total stands for.</summary>
        public int LineCount { get; }

        /// <summary>Builds a breakdown row off the shared catalogue caption map.</summary>
        /// <param name="localization">The language source, for the amount.</param>
        /// <param name="dto">The wire row, returned verbatim by the breakdown endpoint.</param>
        /// <param name="categoryLabels">Category labels keyed by id, in the display language.</param>
        /// <returns>The finished row.</returns>
        public static ExpenseBreakdownRow From(
            LocalizationService localization,
            ExpenseBreakdownDto dto,
            IReadOnlyDictionary<int, string> categoryLabels)
        {
            // The caption map is not checked. A null map is accepted, and the constructor then
            // uses the wire label for the caption.
            ArgumentNullException.ThrowIfNull(localization);
            ArgumentNullException.ThrowIfNull(dto);

            return new ExpenseBreakdownRow(localization, dto, categoryLabels);
        }
    }
}
