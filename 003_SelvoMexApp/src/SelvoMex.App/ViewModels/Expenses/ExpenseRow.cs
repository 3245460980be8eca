using System;
using System.Collections.Generic;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses
{
    /// <summary>
    /// One ledger row, shaped for display. The category and badges are resolved into display
    /// text once, when the page loads them, so the DataTemplate binds against finished strings
    /// and never concatenates a money amount inside a XAML source.
    /// </summary>
    /// <remarks>
    /// Nothing here invents data: the category label and the amount are exactly what the
    /// listing endpoint returned.
    /// </remarks>
    public sealed class ExpenseRow
    {
        /// <summary>
        /// The raw label and supplier are kept beside the display strings. This lets Matches search
        /// what the server sent, not the dash placeholder or the piece-reference fallback shown in
        /// Label.
        /// </summary>
        private readonly string _rawLabel;
        private readonly string _rawSupplierName;

        private ExpenseRow(
            LocalizationService localization,
            ExpenseRowDto dto,
            IReadOnlyDictionary<int, string> categoryLabels)
        {
            _rawLabel = dto.Label;
            _rawSupplierName = dto.SupplierName;

            Id = dto.Id;
            CategoryId = dto.CategoryId;
            SupplierId = dto.SupplierId;
            AmountTtcCts = dto.AmountTtcCts;
            VatDeductibleCts = dto.VatDeductibleCts;
            AttachmentCount = dto.AttachmentCount;
            IsDeductible = dto.IsDeductible;
            IsLocked = dto.IsLocked;
            IsReversal = dto.IsReversal;
            IsFromLab = dto.IsFromLab;
            // Only an amount strictly below zero counts as negative. A zero-cent row is not
            // flagged.
            IsNegative = dto.AmountTtcCts < 0;
            HasAttachment = dto.AttachmentCount > 0;
            Date = ExpenseText.FormatDate(dto.EntryDate);

            // This is formatted once at construction. The row has no re-resolve step, so a
            // language switch needs the rows to be rebuilt.
            Amount = ExpenseText.FormatAmountDa(localization, dto.AmountTtcCts);
            Supplier = ExpenseText.OrDash(localization, dto.SupplierName);
            PieceRef = dto.PieceRef;
            // When the label is null, the piece reference stands in. Only when that is missing too
            // does OrDash supply the placeholder.
            Label = ExpenseText.OrDash(localization, dto.Label ?? dto.PieceRef);
            // The display-language caption found by id wins. The wire label is shown only when the
            // id is not in the map.
            Category = categoryLabels.TryGetValue(dto.CategoryId, out string? categoryLabel)
                ? categoryLabel
                : dto.CategoryLabel;
            // A zero VAT shows the no-value placeholder instead of a formatted zero amount.
            // Negative values are still formatted.
            Vat = dto.VatDeductibleCts == 0
                ? localization.GetString("Common_NoValue")
                : ExpenseText.FormatAmountDa(localization, dto.VatDeductibleCts);

            // The order of the adds fixes the on-screen order: locked, reversed, laboratory, non
            // deductible. A row may carry none of them or all four.
            var badges = new List<string>();
            if (dto.IsLocked)
            {
                badges.Add(localization.GetString("Expenses_Badge_Locked"));
            }

            if (dto.IsReversal)
            {
                badges.Add(localization.GetString("Expenses_Badge_Reversed"));
            }

            if (dto.IsFromLab)
            {
                badges.Add(localization.GetString("Expenses_Badge_Laboratory"));
            }

            // This badge marks an absence: it is added when the expense is not deductible.
            if (!dto.IsDeductible)
            {
                badges.Add(localization.GetString("Expenses_Badge_NonDeductible"));
            }

            Badges = badges;
        }

        /// <summary>Gets the expense id, for reversing or deleting.</summary>
        public int Id { get; }

        /// <summary>Gets the category id.</summary>
        public int CategoryId { get; }

        /// <summary>Gets the supplier id, when the supplier is on file.</summary>
        public int? SupplierId { get; }

        /// <summary>Gets the amount TTC in cents.</summary>
        public long AmountTtcCts { get; }

        /// <summary>Gets the deductible VAT in cents.</summary>
        public long VatDeductibleCts { get; }

        /// <summary>Gets the number of attachments on file.</summary>
        public int AttachmentCount { get; }

        /// <summary>Gets a value indicating whether the VAT is deductible.</summary>
        public bool IsDeductible { get; }

        /// <summary>Gets a value indicating whether the entry is locked against deletion.</summary>
        public bool IsLocked { get; }

        /// <summary>Gets a value indicating whether the entry is a reversal.</summary>
        public bool IsReversal { get; }

        /// <summary>Gets a value indicating whether the entry came from the laboratory module.</summary>
        public bool IsFromLab { get; }

        /// <summary>Gets a value indicating whether the amount is negative — a reversal or a credit note.</summary>
        public bool IsNegative { get; }

        /// <summary>Gets a value indicating whether a receipt image is on file.</summary>
        public bool HasAttachment { get; }

        /// <summary>Gets a value indicating whether this entry can be deleted outright.</summary>
        public bool CanBeDeleted => !IsLocked && !IsFromLab;

        /// <summary>Gets a value indicating whether this entry can be followed by a reversal.</summary>
        public bool CanBeReversed => !IsReversal;

        /// <summary>Gets the display date.</summary>
        public string Date { get; }

        /// <summary>Gets the label, resolved.</summary>
        public string Label { get; }

        /// <summary>Gets the accounting piece reference.</summary>
        public string PieceRef { get; }

        /// <summary>Gets the category, resolved to the display language.</summary>
        public string Category { get; }

        /// <summary>Gets the supplier, or an em dash when none is on file.</summary>
        public string Supplier { get; }

        /// <summary>Gets the amount, already a money string.</summary>
        public string Amount { get; }

        /// <summary>Gets the deductible VAT, already a money string.</summary>
        public string Vat { get; }

        /// <summary>Gets the badges — locked, reversed, laboratory, non deductible.</summary>
        public IReadOnlyList<string> Badges { get; }

        /// <summary>Determines whether this row matches a search term.</summary>
        /// <param name="term">The needle.</param>
        /// <returns><see langword="true" /> when the label, the reference or the supplier contains it.</returns>
        /// <remarks>
        /// Matches against the values the row carries, not against the lookup tables it was built
        /// from, so the search keeps working however those tables are bound.
        /// </remarks>
        public bool Matches(string term)
        {
            // A null term throws. The three checks are joined with OR, so a hit in any one field
            // is enough.
            ArgumentNullException.ThrowIfNull(term);

            return ExpenseText.Contains(_rawLabel, term)
                   || ExpenseText.Contains(PieceRef, term)
                   || ExpenseText.Contains(_rawSupplierName, term);
        }

        /// <summary>Builds a ledger row.</summary>
        /// <param name="localization">The language source, for the badges and the placeholders.</param>
        /// <param name="dto">The row exactly as the endpoint returned it.</param>
        /// <param name="categoryLabels">Category labels keyed by id, in the display language.</param>
        /// <returns>The finished row.</returns>
        public static ExpenseRow From(
            LocalizationService localization,
            ExpenseRowDto dto,
            IReadOnlyDictionary<int, string> categoryLabels)
        {
            ArgumentNullException.ThrowIfNull(localization);
            ArgumentNullException.ThrowIfNull(dto);
            // Unlike the breakdown row, the map is required here, because the constructor reads it
            // without a null check.
            ArgumentNullException.ThrowIfNull(categoryLabels);

            return new ExpenseRow(localization, dto, categoryLabels);
        }
    }
}
