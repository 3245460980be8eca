/*
 * Renders a G50 declaration mirror as a French A4 PDF page with QuestPDF. Compose hands a column
 * callback to the shared page scaffold, which stacks, in this order, the title, the period, the
 * status, the rubric table, the total, the optional filing and payment markings, and the issue
 * date. ComposeTable and ComposeMarkings add items to that same column. HeaderCell and BodyCell
 * give every table cell its border and padding. Every amount arrives in centimes and is turned
 * into text by MoneyFormat.FromCentimes, then wrapped by DocumentTheme.Ltr.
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

internal static class G50MirrorDocument
{
    /// <summary>
    /// Fixed to French for every string lookup and for the culture behind date and rate formatting;
    /// nothing in the payload changes it.
    /// </summary>
    private const Language FormLanguage = Language.Fr;

    public static void Compose(IDocumentContainer container, DocumentPayloadDto payload, G50MirrorDocumentDto model, PrintHeaderModel header, byte[] logo)
    {
        // Resolved once and passed to both helpers, so that dates and rate decimals follow the
        // same culture as the French strings.
        var culture = DocumentTheme.CultureFor(FormLanguage);

        DocumentScaffold.ComposePage(container, PageSizes.A4, 15f, header, logo, FormLanguage,
            payload.IsDuplicate, payload.IsTrial, showFiscalLine: true, showPageNumbers: true, column =>
            {
                column.Spacing(3f, Unit.Millimetre);

                // A blank or whitespace-only FormTitle falls back to the generic G50 title.
                // Otherwise the given title is inserted into the Doc_Form_Title template.
                column.Item().AlignCenter().Text(string.IsNullOrWhiteSpace(model.FormTitle)
                        ? DocumentStrings.Get("Doc_G50_Title", FormLanguage)
                        : DocumentStrings.Format("Doc_Form_Title", FormLanguage, model.FormTitle))
                    .FontSize(DocumentTheme.TitleSize).Bold();

                column.Item().AlignCenter().Text(
                        DocumentStrings.Format("Doc_G50_Period", FormLanguage, model.PeriodKey))
                    .FontSize(10f).FontColor(DocumentTheme.TextSecondary);

                column.Item().AlignCenter().Text(
                        DocumentStrings.Format("Doc_G50_Status", FormLanguage, model.Status))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

                ComposeTable(column, model, culture);

                // The total is printed from model.TotalCts as supplied and is not recomputed from
                // the table lines, so it shows exactly what the DTO holds.
                column.Item().PaddingTop(4f, Unit.Millimetre).AlignRight().Text(
                        DocumentStrings.Format("Doc_G50_Total", FormLanguage,
                            DocumentTheme.Ltr(MoneyFormat.FromCentimes(model.TotalCts))))
                    .FontSize(10f).Bold();

                ComposeMarkings(column, model, culture);

                // The quoted slashes in the format string keep '/' literal instead of using the
                // culture's date separator.
                column.Item().PaddingTop(8f, Unit.Millimetre).AlignRight()
                    .Text(DocumentStrings.Format("Doc_G50_IssuedOn", FormLanguage,
                            model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            }, true);
    }

    private static void ComposeTable(ColumnDescriptor column, G50MirrorDocumentDto model, System.Globalization.CultureInfo culture)
    {
        column.Item().PaddingTop(4f, Unit.Millimetre).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The four fixed columns take 108 mm in all, and the relative rubric column
                // receives whatever width remains on the page.
                columns.ConstantColumn(28f, Unit.Millimetre); // code
                columns.RelativeColumn(3f);                   // rubrique
                columns.ConstantColumn(32f, Unit.Millimetre); // base
                columns.ConstantColumn(16f, Unit.Millimetre); // taux
                columns.ConstantColumn(32f, Unit.Millimetre); // montant
            });

            table.Header(headerRow =>
            {
                HeaderCell(headerRow).Text(DocumentStrings.Get("Doc_G50_Code", FormLanguage));
                HeaderCell(headerRow).Text(DocumentStrings.Get("Doc_G50_Rubric", FormLanguage));
                HeaderCell(headerRow).AlignRight().Text(DocumentStrings.Get("Doc_G50_Base", FormLanguage));
                HeaderCell(headerRow).AlignRight().Text(DocumentStrings.Get("Doc_G50_Rate", FormLanguage));
                HeaderCell(headerRow).AlignRight().Text(DocumentStrings.Get("Doc_G50_Amount", FormLanguage));
            });

            // Each line adds five cells, and QuestPDF fills them row by row from left to right.
            // The call order must therefore match the column definitions, and adding or dropping a
            // cell would shift every later row.
            foreach (var line in model.Lines)
            {
                BodyCell(table).Text(line.RubricCode).FontSize(DocumentTheme.CaptionSize);
                BodyCell(table).Text(line.Label);
                // A zero base prints as an empty cell rather than as a formatted zero.
                BodyCell(table).AlignRight().Text(line.BaseCts == 0 ? string.Empty : DocumentTheme.Ltr(MoneyFormat.FromCentimes(line.BaseCts)));
                // A null rate leaves the cell empty. With the French culture, the format "0.#"
                // shows 5.5 as "5,5 %" and 19 as "19 %".
                BodyCell(table).AlignRight().Text(line.RatePercent is { } rate ? DocumentTheme.Ltr(string.Create(culture, $"{rate:0.#} %")) : string.Empty);
                // Unlike the base, the amount is printed even when it is zero.
                BodyCell(table).AlignRight().Text(DocumentTheme.Ltr(MoneyFormat.FromCentimes(line.AmountCts)));
            }
        });
    }

    private static void ComposeMarkings(ColumnDescriptor column, G50MirrorDocumentDto model, System.Globalization.CultureInfo culture)
    {
        // Each marking appears only when its date is set. The filed line gets 3 mm of top padding,
        // while the paid line relies only on the column spacing.
        if (model.FiledOn is { } filed)
        {
            column.Item().PaddingTop(3f, Unit.Millimetre).Text(
                    DocumentStrings.Format("Doc_G50_FiledOn", FormLanguage, filed.ToString("dd'/'MM'/'yyyy", culture)))
                .FontSize(DocumentTheme.CaptionSize);
        }
        if (model.PaidOn is { } paid)
        {
            column.Item().Text(
                    DocumentStrings.Format("Doc_G50_PaidOn", FormLanguage, paid.ToString("dd'/'MM'/'yyyy", culture)))
                .FontSize(DocumentTheme.CaptionSize);
        }
    }

    /// <summary>
    /// Header cells get a 1 pt bottom border and semibold caption text, which sets them apart from
    /// the 0.5 pt borders of the body rows.
    /// </summary>
    private static IContainer HeaderCell(TableCellDescriptor header) => header.Cell()
        .BorderBottom(1f).BorderColor(DocumentTheme.Border)
        .Padding(1.5f, Unit.Millimetre)
        .DefaultTextStyle(style => style.SemiBold().FontSize(DocumentTheme.CaptionSize));

    private static IContainer BodyCell(TableDescriptor table) => table.Cell()
        .BorderBottom(0.5f).BorderColor(DocumentTheme.Border)
        .Padding(1.5f, Unit.Millimetre);
}
