/*
 * Renders the care sheet on an A4 page through DocumentScaffold.ComposePage, with the fiscal line
 * and advisory footer off and page numbers on. The body is a title, the shared patient line and a
 * period line from PeriodLine. A four-column table follows, filled by walking each consultation
 * and then each of its acts, counting rows along the way. That count closes the table, and the
 * issue date ends the page. The private cell helpers here are this class's own and use even
 * padding on all sides, unlike the billing ones.
 */
using System.Globalization;

using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// The care sheet — a patient-facing, billing-free account of what was done and
/// when (the follow-up form a practitioner hands over after treatment). One
/// document, one layout, composed by one class reading the
/// <see cref="CareSheetDocumentDto"/> payload: the same page frame as the
/// devis/facture, the patient line and the period — or the "all" wording — under
/// the title, then an act-only table (the date of its consultation, the act, an
/// optional tooth and a free note per row). No tarif, no payment.
/// </summary>
internal static class CareSheetDocument
{
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        CareSheetDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container,
            PageSizes.A4,
            15,
            header,
            logo,
            language,
            payload.IsDuplicate,
            payload.IsTrial,
            showFiscalLine: false,
            showPageNumbers: true,
            column =>
            {
                column.Spacing(3, Unit.Millimetre);
                column.Item().AlignCenter().Text(DocumentStrings.Get(DocumentStrings.Keys.DocCareSheetTitle, language))
                    .FontSize(DocumentTheme.TitleSize).Bold();
                DocumentScaffold.ComposePatientLine(column, model.Patient, language);
                column.Item().Text(PeriodLine(model, language, culture))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

                column.Item().PaddingTop(3, Unit.Millimetre).Table(
                    table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Date (24 mm) and tooth (16 mm) are fixed; act and note split the
                            // remaining width 3:2, so 100 mm remaining gives 60 mm and 40 mm.
                            columns.ConstantColumn(24, Unit.Millimetre);
                            columns.RelativeColumn(3);
                            columns.ConstantColumn(16, Unit.Millimetre);
                            columns.RelativeColumn(2);
                        });

                        table.Header(headerRow =>
                        {
                            HeaderCell(headerRow, DocumentStrings.Keys.DocCareSheetColDate, language);
                            HeaderCell(headerRow, DocumentStrings.Keys.DocCareSheetColAct, language);
                            HeaderCell(headerRow, DocumentStrings.Keys.DocCareSheetColTooth, language);
                            HeaderCell(headerRow, DocumentStrings.Keys.DocCareSheetColNote, language);
                        });

                        // Counts printed rows, not consultations: two consultations with 3 and 0
                        // acts print 3 rows and a total of 3. With no acts at all, the total line
                        // still prints, showing 0.
                        var actCount = 0;

                        foreach (var consultation in model.Consultations)
                        {
                            // Formatted once per consultation and repeated on each of its act
                            // rows; the quoted slashes keep '/' as the separator in every culture.
                            var dateText = consultation.Date.ToString("dd'/'MM'/'yyyy", culture);

                            // A consultation with no acts adds no row, so its date does not appear
                            // anywhere on the sheet.
                            foreach (var act in consultation.Acts)
                            {
                                actCount++;

                                // the date and tooth are set in the Latin family
                                BodyCell(table).Text(dateText).FontFamily("Inter");
                                BodyCell(table).Text(act.Label.For(language));
                                BodyCell(table).Text(act.ToothNumber?.ToString(culture))
                                    .FontFamily("Inter");
                                // Each act adds exactly four cells, matching the four columns, so
                                // the next act starts on a new row.
                                BodyCell(table).Text(DocumentTheme.FreeText(act.Note, language))
                                    .FontColor(DocumentTheme.TextSecondary);
                            }
                        }

                        // The sheet closes with the number of acts it lists.
                        table.Cell().ColumnSpan(4).PaddingTop(2, Unit.Millimetre).AlignRight()
                            .Text(DocumentStrings.Format(
                                DocumentStrings.Keys.DocCareSheetTotalActs,
                                language,
                                actCount.ToString(culture)))
                            .FontSize(DocumentTheme.CaptionSize)
                            .SemiBold();
                    });

                // The issue date is the model's IssuedOn, independent of the consultation dates
                // and of the period line.
                column.Item().PaddingTop(8, Unit.Millimetre).AlignRight()
                    .Text(DocumentStrings.Format(
                        DocumentStrings.Keys.DocIssuedOn,
                        language,
                        model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize)
                    .FontColor(DocumentTheme.TextSecondary);
            },
            showAdvisoryFooter: false);
    }

    /// <summary>
    /// Header cells take no alignment option, so every column header keeps the default alignment.
    /// </summary>
    private static void HeaderCell(TableCellDescriptor row, string key, Language language)
        => row.Cell()
            .Background(DocumentTheme.SurfaceAlt)
            .Padding(1.5f, Unit.Millimetre)
            .Text(DocumentStrings.Get(key, language))
            .FontSize(DocumentTheme.CaptionSize)
            .SemiBold()
            .FontColor(DocumentTheme.TextSecondary);

    private static IContainer BodyCell(TableDescriptor table)
        => table.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border).Padding(1.5f, Unit.Millimetre);

    /// <summary>
    /// A dated period needs both From and To. If either is null, the whole-history wording is used
    /// instead, so a one-sided range is never printed.
    /// </summary>
    private static string PeriodLine(CareSheetDocumentDto model, Language language, CultureInfo culture)
        => model is { From: { } from, To: { } to }
            ? DocumentStrings.Format(
                DocumentStrings.Keys.DocCareSheetPeriod,
                language,
                from.ToString("dd'/'MM'/'yyyy", culture),
                to.ToString("dd'/'MM'/'yyyy", culture))
            : DocumentStrings.Get(DocumentStrings.Keys.DocCareSheetPeriodAll, language);
}
