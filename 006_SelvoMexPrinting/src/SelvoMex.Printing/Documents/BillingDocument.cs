/*
 * Renders quotes and invoices on an A4 page through DocumentScaffold.ComposePage. ComposeQuote and
 * ComposeInvoice each take the language and culture from the payload and build their own cartouche
 * lines and after-total block as delegates. They hand these, with the model's patient, lines and
 * totals, to the shared private Compose. Compose lays out the title, the recipient and cartouche
 * row, a five-column line table, the total with its amount in words, the caller's after-total
 * block and a stamp area. The internal cell helpers carry the billing table's cell styling and can
 * be reached from other classes in the assembly.
 */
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
/// Devis and facture — same letterhead, same body table, same total box. A devis
/// carries a validity period and a patient-consent block where an invoice does
/// not; an invoice additionally carries the fiscal footer. One document, so the
/// two are rendered by one method.
/// </summary>
internal static class BillingDocument
{
    /// <summary>
    /// Used twice: as the height of the stamp area under the totals and as the width of the table's
    /// last (line total) column, so changing it moves both.
    /// </summary>
    private const float StampHeightMm = 30;

    /// <summary>A devis. <c>TotalCts</c> and the lines it echoes are printed as
    /// the model carries them; nothing recomputes them.</summary>
    public static void ComposeQuote(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        QuoteDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        Compose(
            container,
            payload,
            header,
            logo,
            showFiscalLine: false,
            title: DocumentStrings.Get(DocumentStrings.Keys.DocQuoteTitle, language),
            patient: model.Patient,
            cartouche: rows =>
            {
                CartoucheLine(rows, DocumentStrings.Keys.DocBillingNumber, model.Number, language, latin: true);
                // The version number is formatted with the language's culture, then wrapped by Ltr
                // and set in the Latin font through CartoucheLine.
                CartoucheLine(rows, DocumentStrings.Keys.DocQuoteVersion, model.Version.ToString(culture), language, latin: true);
                // The quoted slashes are literal, so the separator stays '/' whatever the
                // culture's date separator is; day 5 of month 3 prints as 05/03 followed by the
                // four-digit year.
                CartoucheLine(rows, DocumentStrings.Keys.DocDate, model.IssuedDate.ToString("dd'/'MM'/'yyyy", culture), language, latin: true);
            },
            lines: model.Lines,
            totalCts: model.TotalCts,
            totalInWords: model.TotalInWords,
            afterTotal: column =>
            {
                // The validity day count is formatted with the culture and placed into the
                // localized DocQuoteValidity text. The consent sentence follows below with wider
                // spacing and in semi-bold.
                column.Item().PaddingTop(3, Unit.Millimetre).Text(
                    DocumentStrings.Format(DocumentStrings.Keys.DocQuoteValidity, language, model.ValidityDays.ToString(culture)))
                    .FontSize(DocumentTheme.CaptionSize)
                    .FontColor(DocumentTheme.TextSecondary);
                column.Item().PaddingTop(6, Unit.Millimetre).Text(DocumentStrings.Get(DocumentStrings.Keys.DocQuoteConsent, language))
                    .FontSize(DocumentTheme.CaptionSize)
                    .SemiBold();
            });
    }

    /// <summary>A facture. <c>TotalCts</c> is printed as the model carries it;
    /// optional notes follow the total.</summary>
    public static void ComposeInvoice(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        InvoiceDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        Compose(
            container,
            payload,
            header,
            logo,
            showFiscalLine: true,
            title: DocumentStrings.Get(DocumentStrings.Keys.DocInvoiceTitle, language),
            patient: model.Patient,
            cartouche: rows =>
            {
                CartoucheLine(rows, DocumentStrings.Keys.DocBillingNumber, model.Number, language, latin: true);
                CartoucheLine(rows, DocumentStrings.Keys.DocDate, model.IssuedDate.ToString("dd'/'MM'/'yyyy", culture), language, latin: true);
            },
            lines: model.Lines,
            totalCts: model.TotalCts,
            totalInWords: model.TotalInWords,
            afterTotal: column =>
            {
                // Null, empty or whitespace-only notes add nothing, so the after-total column
                // stays empty ahead of the stamp.
                if (!string.IsNullOrWhiteSpace(model.Notes))
                {
                    column.Item().PaddingTop(3, Unit.Millimetre).Text(DocumentTheme.FreeText(model.Notes, language))
                        .FontSize(DocumentTheme.CaptionSize)
                        .FontColor(DocumentTheme.TextSecondary);
                }
            });
    }

    /// <summary>The one page body. Two callers reach here — the two documents
    /// above — so the parties block, the body table and the total box are not
    /// copied between them; a fact shown on a devis is shown the same way on a
    /// facture, in the same place, because there is only one of each.</summary>
    private static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        PrintHeaderModel header,
        byte[] logo,
        bool showFiscalLine,
        string title,
        DocumentPatientDto patient,
        Action<ColumnDescriptor> cartouche,
        IReadOnlyList<BillingLineDto> lines,
        long totalCts,
        string totalInWords,
        Action<ColumnDescriptor> afterTotal)
    {
        // Language and culture are derived again from the payload rather than passed in, so a
        // caller's own culture only matches this one because both read the same payload.
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        // The unnamed 15 is passed as given. The unnamed true in tenth place is the argument the
        // care sheet passes by name as showPageNumbers.
        DocumentScaffold.ComposePage(
            container,
            PageSizes.A4,
            15,
            header,
            logo,
            language,
            payload.IsDuplicate,
            payload.IsTrial,
            showFiscalLine,
            true,
            column =>
            {
                column.Spacing(3, Unit.Millimetre);
                column.Item().AlignCenter().Text(title).FontSize(DocumentTheme.TitleSize).Bold();
                // Parties row: the recipient column takes whatever width the fixed 55 mm cartouche
                // column leaves, and the cartouche delegate fills that column with its
                // label-and-value lines.
                column.Item().PaddingTop(3, Unit.Millimetre).Row(row =>
                {
                    row.RelativeItem().Column(recipient =>
                    {
                        recipient.Item().Text(DocumentStrings.Get(DocumentStrings.Keys.DocBillingRecipient, language))
                            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                        recipient.Item().Text(patient.FullName).FontSize(10).SemiBold();
                    });
                    row.ConstantItem(55, Unit.Millimetre).Column(cartouche);
                });

                column.Item().PaddingTop(3, Unit.Millimetre).Table(table =>
                {
                    // The four constant columns total 14 + 12 + 28 + 30 = 84 mm, and the
                    // designation column gets all the remaining width. The header and every line
                    // must add exactly five cells in this order, because QuestPDF places
                    // unpositioned cells left to right and wraps to the next row.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(4);
                        columns.ConstantColumn(14, Unit.Millimetre);
                        columns.ConstantColumn(12, Unit.Millimetre);
                        columns.ConstantColumn(28, Unit.Millimetre);
                        columns.ConstantColumn(StampHeightMm, Unit.Millimetre);
                    });

                    table.Header(headerRow =>
                    {
                        // Only the quantity, unit price and total headers are right-aligned,
                        // matching the right-aligned number cells below them.
                        HeaderCell(headerRow, DocumentStrings.Keys.DocBillingColDesignation, language, alignEnd: false);
                        HeaderCell(headerRow, DocumentStrings.Keys.DocBillingColTooth, language, alignEnd: false);
                        HeaderCell(headerRow, DocumentStrings.Keys.DocBillingColQuantity, language, alignEnd: true);
                        HeaderCell(headerRow, DocumentStrings.Keys.DocBillingColUnitPrice, language, alignEnd: true);
                        HeaderCell(headerRow, DocumentStrings.Keys.DocBillingColTotal, language, alignEnd: true);
                    });

                    // One table row per billing line, in list order; an empty list leaves only the
                    // header row. Amounts come from each line's own centime fields, and nothing is
                    // summed here.
                    foreach (var line in lines)
                    {
                        BodyCell(table).Text(line.Label.For(language));
                        // Tooth number and money are Latin and are isolated
                        // from right-to-left text.
                        BodyCell(table).Text(DocumentTheme.Ltr(line.ToothNumber?.ToString(culture)))
                            .FontFamily("Inter");
                        // Up to two decimals with trailing zeros dropped: a quantity of 2 prints
                        // as 2 and 1.5 prints as 1.5, using the culture's decimal separator.
                        BodyNumberCell(table, line.Quantity.ToString("0.##", culture));
                        BodyNumberCell(table, MoneyFormat.FromCentimes(line.UnitPriceCts));
                        BodyNumberCell(table, MoneyFormat.FromCentimes(line.LineTotalCts));
                    }
                });

                // The localized label and a space, then the amount placed in the DocAmountDa
                // wording, built from totalCts exactly as passed.
                column.Item().PaddingTop(3, Unit.Millimetre).AlignRight().Text(text =>
                {
                    text.Span(DocumentStrings.Get(DocumentStrings.Keys.DocBillingTotal, language) + " ")
                        .FontColor(DocumentTheme.TextSecondary);
                    text.Span(AmountWithSuffix(totalCts, language))
                        .FontFamily("Inter").Bold().FontSize(12);
                });
                // The amount in words is printed exactly as supplied, wrapped by Ltr and set in
                // the Latin font.
                column.Item().PaddingTop(2, Unit.Millimetre)
                    .Text(DocumentTheme.Ltr(totalInWords))
                    .FontFamily("Inter")
                    .FontSize(DocumentTheme.CaptionSize);

                // The caller's block sits in its own nested column, between the amount in words
                // and the stamp.
                column.Item().Column(afterTotal);

                // The fixed height reserves StampHeightMm of blank space for a stamp, with the
                // caption right-aligned at its top.
                column.Item().PaddingTop(6, Unit.Millimetre).AlignRight().Height(StampHeightMm, Unit.Millimetre)
                    .Text(DocumentStrings.Get(DocumentStrings.Keys.DocBillingStamp, language))
                    .FontSize(DocumentTheme.CaptionSize)
                    .FontColor(DocumentTheme.TextSecondary);
            },
            showAdvisoryFooter: false);
    }

    /// <summary>
    /// Writes one cartouche line: the localized label, then " : ", then the value in semi-bold
    /// caption size. With latin set, the value is wrapped by Ltr and set in the Latin font. Every
    /// caller here passes latin: true.
    /// </summary>
    private static void CartoucheLine(ColumnDescriptor column, string labelKey, string value, Language language, bool latin)
        => column.Item().Text(text =>
        {
            text.Span(DocumentStrings.Get(labelKey, language) + " : ")
                .FontSize(DocumentTheme.CaptionSize)
                .FontColor(DocumentTheme.TextSecondary);

            var span = text.Span(latin ? DocumentTheme.Ltr(value) : value).FontSize(DocumentTheme.CaptionSize).SemiBold();

            if (latin)
            {
                span.FontFamily("Inter");
            }
        });

    /// <summary>
    /// Formats the centimes with MoneyFormat.FromCentimes and places the result into the localized
    /// DocAmountDa format.
    /// </summary>
    private static string AmountWithSuffix(long centimes, Language language)
        => DocumentStrings.Format(DocumentStrings.Keys.DocAmountDa, language, MoneyFormat.FromCentimes(centimes));

    /// <summary>
    /// Shaded header cell with the same vertical and horizontal padding as BodyCell, so header text
    /// lines up with the body text in each column.
    /// </summary>
    internal static void HeaderCell(TableCellDescriptor row, string key, Language language, bool alignEnd)
    {
        var cell = row.Cell()
            .Background(DocumentTheme.SurfaceAlt)
            .PaddingVertical(1.5f, Unit.Millimetre)
            .PaddingHorizontal(2, Unit.Millimetre);
        var text = DocumentStrings.Get(key, language);

        // Right alignment is applied only when requested; otherwise the text keeps the cell's
        // default alignment.
        IContainer placed = alignEnd ? cell.AlignRight() : cell;
        placed.Text(text).FontSize(DocumentTheme.CaptionSize).SemiBold().FontColor(DocumentTheme.TextSecondary);
    }

    internal static IContainer BodyCell(TableDescriptor table)
        => table.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border).PaddingVertical(1.5f, Unit.Millimetre).PaddingHorizontal(2, Unit.Millimetre);

    /// <summary>
    /// Right-aligned cell for quantities and amounts, with the value wrapped by Ltr and set in the
    /// Latin font.
    /// </summary>
    internal static void BodyNumberCell(TableDescriptor table, string value)
        => BodyCell(table).AlignRight().Text(DocumentTheme.Ltr(value)).FontFamily("Inter");
}
