/*
 * Lays out an A5 appointment ticket inside the shared page scaffold, which supplies the header,
 * logo and duplicate and trial marks, with the fiscal line and page numbers turned off. The body
 * stacks these items, centred: a title, the ticket number, the patient name, a block of labelled
 * details, the patient barcode and an issue date. Labels come from DocumentStrings in the
 * payload's language. Dates are formatted with the culture that DocumentTheme maps to that
 * language.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

internal static class AppointmentTicketDocument
{
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        AppointmentTicketDocumentDto model,
        PrintHeaderModel header,
        byte[]? logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container,
            PageSizes.A5,
            10,
            header,
            logo,
            language,
            payload.IsDuplicate,
            payload.IsTrial,
            showFiscalLine: false,
            showPageNumbers: false,
            body: column =>
            {
                column.Spacing(3, Unit.Millimetre);

                column.Item().PaddingTop(6, Unit.Millimetre).AlignCenter().Text(DocumentStrings.Get("Doc_AppointmentTicket_Title", language))
                    .FontSize(12).FontColor(DocumentTheme.TextSecondary);

                // A non-empty number is set in the Latin paragraph style. A null or empty number
                // is replaced by the localized pending text in the language's body style.
                column.Item().AlignCenter()
                    .DefaultTextStyle(payload.Number is { Length: > 0 } ? DocumentTheme.LatinParagraph : DocumentTheme.Body(language))
                    .Text(payload.Number is { Length: > 0 } ? payload.Number : DocumentStrings.Get("Doc_NumberPending", language))
                    .FontSize(payload.Number is null ? 9f : 16f).Bold();

                column.Item().PaddingTop(4, Unit.Millimetre).AlignCenter().Text(model.Patient.FullName)
                    .FontSize(10).SemiBold();

                column.Item().PaddingTop(3, Unit.Millimetre).Column(details =>
                {
                    details.Spacing(1, Unit.Millimetre);

                    // Adds one centred line made of the localized label in the secondary colour,
                    // then " : ", then the value in semibold. The latin flag switches only the
                    // value span to the Inter font.
                    void detail(string labelKey, string value, bool latin)
                    {
                        details.Item().AlignCenter().Text(text =>
                        {
                            text.Span(DocumentStrings.Get(labelKey, language) + " : ")
                                .FontColor(DocumentTheme.TextSecondary);

                            var span = text.Span(value).SemiBold();
                            if (latin)
                            {
                                span.FontFamily("Inter");
                            }
                        });
                    }

                    // The quoted separators keep '/' and ':' literal in every culture. The
                    // combined date and time is passed through DocumentTheme.Ltr and set in Inter.
                    detail("Doc_AppointmentTicket_DateTime",
                        DocumentTheme.Ltr(model.StartAt.ToString("dd'/'MM'/'yyyy", culture) + " " + model.StartAt.ToString("HH':'mm", culture)),
                        latin: true);

                    detail("Doc_AppointmentTicket_Practitioner", model.PractitionerName, latin: false);

                    // The reason line is optional and is skipped when it is null, empty or
                    // whitespace.
                    if (!string.IsNullOrWhiteSpace(model.Reason))
                    {
                        detail("Doc_AppointmentTicket_Reason", model.Reason!, latin: false);
                    }
                });

                // If the patient barcode cannot be encoded, BarcodeRenderer draws nothing, and
                // this item holds only its padding.
                column.Item().PaddingTop(6, Unit.Millimetre).AlignCenter().Element(
                    barcode => BarcodeRenderer.Compose(barcode, model.Patient.Barcode));

                column.Item().PaddingTop(6, Unit.Millimetre).AlignCenter().Text(
                    DocumentStrings.Format("Doc_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            });
    }
}
