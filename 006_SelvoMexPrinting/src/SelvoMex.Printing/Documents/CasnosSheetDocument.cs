/*
 * Builds the yearly contribution sheet as one A4 page through DocumentScaffold.ComposePage, which
 * receives only the body column. Compose centres the title and year, then ComposeAmounts adds a
 * two-column table of figures, and ComposePayment adds payment lines when a payment date is set.
 * Text comes from DocumentStrings in the payload's language, and dates and the rate use the
 * culture from DocumentTheme.CultureFor.
 */
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// The yearly contribution sheet: declared income, retained base, rate and amount due,
/// followed by the payment details when a payment has been recorded.
/// </summary>
internal static class CasnosSheetDocument
{
    public static void Compose(IDocumentContainer container, DocumentPayloadDto payload, CasnosSheetDocumentDto model, PrintHeaderModel header, byte[] logo)
    {
        // Only payload is checked here; a null payload throws before any layout, since language
        // and flags are read from it.
        ArgumentNullException.ThrowIfNull(payload);
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container, PageSizes.A4, marginMm: 15f,
            header: header, logo: logo,
            language: language,
            isDuplicate: payload.IsDuplicate, isTrial: payload.IsTrial,
            showFiscalLine: true, showPageNumbers: false,
            body: column =>
            {
                column.Spacing(3f, Unit.Millimetre);
                column.Item().AlignCenter()
                    .Text(DocumentStrings.Get("Doc_Casnos_Title", language)).FontSize(DocumentTheme.TitleSize).Bold();
                // The invariant culture and the "0000" pattern give four digits in every language,
                // so 987 prints as "0987".
                column.Item().AlignCenter()
                    .Text(DocumentStrings.Format("Doc_Casnos_Year", language, DocumentTheme.Ltr(model.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture))))
                    .FontSize(10).FontColor(DocumentTheme.TextSecondary);

                ComposeAmounts(column, model, language, culture);
                ComposePayment(column, model, language, culture);

                // Quoted slashes stay literal; an unquoted "/" would become the culture's date
                // separator. 5 March 2024 prints as 05/03/2024.
                column.Item().PaddingTop(8f, Unit.Millimetre).AlignRight()
                    .Text(DocumentStrings.Format("Doc_Casnos_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            },
            true);
    }

    private static void ComposeAmounts(ColumnDescriptor column, CasnosSheetDocumentDto model, global::SelvoMex.Domain.Enums.Language language, System.Globalization.CultureInfo culture)
    {
        column.Item().PaddingTop(5f, Unit.Millimetre).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn(3);
                columns.ConstantColumn(40f, Unit.Millimetre);
            });

            // Cells fill row by row, and each Row call adds exactly two cells, so each call forms
            // one label-value line; a lone extra cell would shift every later row.
            Row(table, DocumentStrings.Get("Doc_Casnos_DeclaredIncome", language), MoneyFormat.FromCentimes(model.DeclaredIncomeCts));
            Row(table, DocumentStrings.Get("Doc_Casnos_RetainedBase", language), MoneyFormat.FromCentimes(model.RetainedBaseCts));
            // "0.##" drops trailing zeros and uses the culture's decimal separator: 9 prints "9
            // %", and 7.5 prints "7.5 %" or "7,5 %".
            Row(table, DocumentStrings.Get("Doc_Casnos_Rate", language), $"{model.RatePercent.ToString("0.##", culture)} %");
            Row(table, DocumentStrings.Get("Doc_Casnos_Due", language), MoneyFormat.FromCentimes(model.AmountDueCts), emphasis: true);
        });
    }

    private static void ComposePayment(ColumnDescriptor column, CasnosSheetDocumentDto model, global::SelvoMex.Domain.Enums.Language language, System.Globalization.CultureInfo culture)
    {
        // A null PaymentDate means no payment is recorded, so the whole payment section is left
        // out.
        if (model.PaymentDate is not { } paymentDate)
        {
            return;
        }

        column.Item().PaddingTop(5f, Unit.Millimetre).Text(
            DocumentStrings.Format("Doc_Casnos_PaidOn", language,
                paymentDate.ToString("dd'/'MM'/'yyyy", culture),
                DocumentTheme.Ltr(MoneyFormat.FromCentimes(model.AmountPaidCts)))).FontSize(DocumentTheme.CaptionSize);

        // The reference line appears only when Reference has non-blank text.
        if (!string.IsNullOrWhiteSpace(model.Reference))
        {
            column.Item().Text(DocumentStrings.Format("Doc_Casnos_Reference", language, model.Reference)).FontSize(DocumentTheme.CaptionSize);
        }
    }

    private static void Row(TableDescriptor table, string label, string value, bool emphasis = false)
    {
        Cell(table).Text(label).FontSize(emphasis ? 10 : 9);
        var valueText = Cell(table).AlignRight().Text(DocumentTheme.Ltr(value));
        // A conditional expression cannot stand alone as a C# statement, so its result is
        // discarded. Emphasised rows get a 10 pt bold value, and others get the body size.
        _ = (emphasis ? valueText.FontSize(10).Bold() : valueText.FontSize(DocumentTheme.BodySize));
    }

    private static IContainer Cell(TableDescriptor table) =>
        table.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border).PaddingVertical(2f, Unit.Millimetre);
}
