/*
 * Renders the A4 stock-take report through DocumentScaffold.ComposePage. The header holds a title
 * with the take date, a draft caption for non-validated takes and optional notes. Then comes a
 * six-column table with one row per line, followed by a summary row with counted/difference counts
 * and the total difference value. An issue date and a blank signature area close the page. Local
 * helpers capture the payload language and culture. Quantities are always formatted with the
 * invariant culture, wrapped as left-to-right, and set in the Inter font. Money comes from
 * centimes through MoneyFormat and the localised amount pattern.
 */
using System.Globalization;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// The stock-take difference report (A4).
/// Theoretical / counted / difference / value per line with
/// signed LTR-isolated quantities, a totals row, a free-text notes area and a
/// signature block; takes that are not completed print a draft subtitle.
/// </summary>
internal static class StockTakeReportDocument
{
    /// <summary>
    /// Height of the blank space left above the signature caption for a handwritten signature.
    /// </summary>
    private const float SignatureHeightMm = 18f;

    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        StockTakeReportDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container, PageSizes.A4, marginMm: 15f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial, false, true,
            column =>
            {
                column.Spacing(3f, Unit.Millimetre);

                // The quoted slashes keep the date as dd/MM/yyyy regardless of the culture's date
                // separator.
                column.Item().AlignCenter().Text(DocumentStrings.Format(
                        "Doc_StockTake_Title", language, model.TakeDate.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.TitleSize).Bold();
                // Every status other than Validated gets the draft caption, so an unfinished count
                // is not mistaken for a final one.
                if (model.Status != StockTakeStatus.Validated)
                {
                    column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_StockTake_Draft", language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }

                // Null or empty notes produce no item at all, not a blank line.
                if (!string.IsNullOrEmpty(model.Notes))
                {
                    column.Item().Text(DocumentTheme.FreeText(model.Notes, language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }

                column.Item().PaddingTop(3f, Unit.Millimetre).Table(table =>
                {
                    // One relative column absorbs the leftover width; the five fixed columns total
                    // 122 mm.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3f); // item
                        columns.ConstantColumn(22f, Unit.Millimetre); // unit
                        columns.ConstantColumn(24f, Unit.Millimetre); // theoretical
                        columns.ConstantColumn(24f, Unit.Millimetre); // counted
                        columns.ConstantColumn(22f, Unit.Millimetre); // difference
                        columns.ConstantColumn(30f, Unit.Millimetre); // value
                    });

                    // Placed in the table header, these captions are repeated by QuestPDF at the
                    // top of each page the table spans.
                    table.Header(headerRow =>
                    {
                        HeaderCell(headerRow, "Doc_StockTake_ColItem");
                        HeaderCell(headerRow, "Doc_StockTake_ColUnit");
                        HeaderCell(headerRow, "Doc_StockTake_ColTheoretical", alignEnd: true);
                        HeaderCell(headerRow, "Doc_StockTake_ColCounted", alignEnd: true);
                        HeaderCell(headerRow, "Doc_StockTake_ColDifference", alignEnd: true);
                        HeaderCell(headerRow, "Doc_StockTake_ColValue", alignEnd: true);
                    });

                    // Each line must emit exactly six cells, one per column, or later cells shift
                    // into the wrong columns.
                    foreach (var line in model.Lines)
                    {
                        BodyCell(table).Text(DocumentTheme.FreeText(line.ItemName, language));
                        BodyCell(table).Text(DocumentTheme.FreeText(line.Unit, language));
                        BodyCell(table).AlignRight().Text(Quantity(line.TheoreticalQty)).FontFamily("Inter");
                        BodyCell(table).AlignRight().Text(Quantity(line.CountedQty)).FontFamily("Inter");
                        BodyCell(table).AlignRight().Text(SignedQuantity(line.Difference)).FontFamily("Inter").SemiBold();
                        // A line without a difference value prints an em dash instead of an
                        // amount, so zero and unknown stay distinct.
                        BodyCell(table).AlignRight().Text(line.DifferenceValueCts is { } cts ? Money(cts) : "—");
                    }

                    // The summary text spans the first four columns and the total spans the last
                    // two: 4 + 2 = 6 keeps this closing row aligned with the grid.
                    table.Cell().ColumnSpan(4).PaddingTop(2f, Unit.Millimetre).AlignRight().Text(DocumentStrings.Format(
                            "Doc_StockTake_Summary", language,
                            model.CountedLineCount.ToString(culture), model.DifferenceCount.ToString(culture)))
                        .FontSize(DocumentTheme.CaptionSize).SemiBold();
                    // The grand total comes from the model as given; it is not summed from the
                    // line values here.
                    table.Cell().ColumnSpan(2).PaddingTop(2f, Unit.Millimetre).AlignRight()
                        .Text(Money(model.TotalDifferenceValueCts)).FontSize(10f).Bold();
                });

                // Two equal-width halves: the issue date on the left, the signature block pushed
                // to the right.
                column.Item().PaddingTop(10f, Unit.Millimetre).Row(row =>
                {
                    row.RelativeItem().Text(DocumentStrings.Format(
                            "Doc_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    row.RelativeItem().AlignRight().Column(signature =>
                    {
                        // An empty fixed-height item reserves the signing space above the caption.
                        signature.Item().Height(SignatureHeightMm, Unit.Millimetre);
                        signature.Item().Text(DocumentStrings.Get("Doc_StockTake_Signature", language))
                            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    });
                });
            });

        // Header cells use the alternate surface background. Numeric columns pass alignEnd so
        // their captions sit over right-aligned values.
        void HeaderCell(TableCellDescriptor row, string key, bool alignEnd = false)
        {
            IContainer cell = row.Cell().Background(DocumentTheme.SurfaceAlt)
                .Padding(1.5f, Unit.Millimetre);
            var text = (alignEnd ? cell.AlignRight() : cell)
                .Text(DocumentStrings.Get(key, language)).FontSize(DocumentTheme.CaptionSize).SemiBold().FontColor(DocumentTheme.TextSecondary);
        }

        IContainer BodyCell(TableDescriptor table) =>
            table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(DocumentTheme.Border)
                .Padding(1.5f, Unit.Millimetre);

        // Prints up to four decimals with a '.' separator and no trailing zeros: 3.14159 gives
        // "3.1416" and 2.0 gives "2".
        string Quantity(double value) => DocumentTheme.Ltr(value.ToString("0.####", CultureInfo.InvariantCulture));

        // The three format sections force a sign. For example, 2.5 gives "+2.5", -0.125 gives
        // "-0.125" and 0 gives "0". A nonzero value that rounds to zero at four decimals, such as
        // -0.00001, uses the third section and prints "0".
        string SignedQuantity(double value) => DocumentTheme.Ltr(value.ToString("+0.####;-0.####;0", CultureInfo.InvariantCulture));

        // Same money formatting as the period report: centimes through MoneyFormat, left-to-right
        // isolation, then the localised Doc_AmountDa pattern.
        string Money(long centimes) =>
            DocumentStrings.Format("Doc_AmountDa", language, DocumentTheme.Ltr(MoneyFormat.FromCentimes(centimes)));
    }
}
