/*
 * Lays out a medical certificate on A5 pages with no fiscal line and no page numbers. The
 * certificate shows a title, the document number or a pending caption, a localized attestation
 * sentence filled from the model, and a footer. The footer has the issue date on the left and the
 * practitioner's name above a signature caption on the right. All content goes through one column
 * callback handed to DocumentScaffold.ComposePage.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// Certificat médical — attestation rédigée par le praticien ([FR-02.13],
/// [FR-07.21]) : pas de diagnostic. A5 portrait.
/// </summary>
internal static class MedicalCertificateDocument
{
    /// <summary>
    /// The payload supplies the language, the document number and the duplicate and trial flags.
    /// The model supplies the names, the consultation date, the times and the issue date.
    /// </summary>
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        MedicalCertificateDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(container, PageSizes.A5, 10f, header, logo, language, payload.IsDuplicate, payload.IsTrial, showFiscalLine: false, showPageNumbers: false, column =>
            {
                column.Spacing(3);
                column.Item().PaddingTop(6).AlignCenter().Text(DocumentStrings.Get("Doc_Certificate_Title", language))
                    .FontSize(DocumentTheme.TitleSize).Bold();

                // A null or empty number both fall through to the pending caption. A present
                // number is set in the Latin paragraph style.
                if (payload.Number is { Length: > 0 } number)
                {
                    column.Item().AlignCenter().DefaultTextStyle(DocumentTheme.LatinParagraph)
                        .Text(number).FontSize(DocumentTheme.BodySize).FontColor(DocumentTheme.TextSecondary);
                }
                else
                {
                    column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_NumberPending", language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }

                // The five values fill the template's placeholders by position: practitioner,
                // patient, consultation date, start time and end time. The quoted '/' and ':' keep
                // those separators fixed regardless of culture.
                column.Item().PaddingTop(8)
                    .Text(DocumentStrings.Format(
                            "Doc_Certificate_Body", language,
                            model.PractitionerName,
                            model.Patient.FullName,
                            model.ConsultationDate.ToString("dd'/'MM'/'yyyy", culture),
                            model.StartTime.ToString("HH':'mm", culture),
                            model.EndTime.ToString("HH':'mm", culture)))
                    .FontSize(10).LineHeight(1.6f);

                // The two relative items share the row width equally, so the issue date and the
                // signature block each take half.
                column.Item().PaddingTop(12).Row(footer =>
                {
                    footer.RelativeItem().Text(DocumentStrings.Format(
                            "Doc_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    footer.RelativeItem().AlignRight().Column(signature =>
                    {
                        signature.Item().Text(model.PractitionerName).FontSize(DocumentTheme.BodySize).SemiBold();
                        signature.Item().PaddingTop(1).Text(DocumentStrings.Get("Doc_Signature", language))
                            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    });
                });
            }, showAdvisoryFooter: false);
    }
}
