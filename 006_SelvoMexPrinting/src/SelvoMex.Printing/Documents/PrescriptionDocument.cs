/*
 * Lays out an A5 prescription on the DocumentScaffold page: a patient line with weight, a title,
 * one stacked entry per medicine line with label, dosage and optional duration, optional notes,
 * and a footer. The footer holds the date and document number on one side and the practitioner's
 * signature block on the other. Free text goes through DocumentTheme.FreeText in the payload's
 * language, while fixed labels come from DocumentStrings. NumberLine and the footer's style check
 * use the same empty-number test, so a missing number gets the pending label in body style and a
 * real number is set in the Latin style.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// An ordonnance ready for the patient to carry to a pharmacist. A5, because that is what
/// a pocket takes without folding.
/// </summary>
internal static class PrescriptionDocument
{
    /// <summary>
    /// Fills the scaffold body in reading order: patient, title, medicines, notes, footer.
    /// </summary>
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        PrescriptionDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        // Fiscal line and page numbers are switched off, as on the payment receipt.
        DocumentScaffold.ComposePage(container, PageSizes.A5, 10f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial,
            showFiscalLine: false, showPageNumbers: false,
            body: column =>
            {
                column.Spacing(2f, Unit.Millimetre);

                // The weight goes to the shared patient line next to the patient details.
                DocumentScaffold.ComposePatientLine(column, model.Patient, language, model.WeightKg);

                column.Item().PaddingTop(4f, Unit.Millimetre).AlignCenter().Text(
                        DocumentStrings.Get("Doc_Prescription_Title", language))
                    .FontSize(DocumentTheme.TitleSize).Bold();

                // The 4mm spacing separates medicine entries, while the lines inside one entry sit
                // directly under each other.
                column.Item().PaddingTop(4f, Unit.Millimetre).Column(lines =>
                {
                    lines.Spacing(4f, Unit.Millimetre);

                    // Entries print in the order of model.Lines. An empty list leaves this column
                    // with no items and goes straight on to notes and footer.
                    foreach (var line in model.Lines)
                    {
                        // Each medicine is its own inner column, so its label, dosage and duration
                        // stay stacked together.
                        lines.Item().Column(entry =>
                        {
                            // Medicines arrive as free text ("Doliprane 1000"), so they get
                            // keep-together and Latin-preserving Unicode handling like any
                            // other free text — not the generic per-code Latin style.
                            entry.Item().Text(DocumentTheme.FreeText(line.Label, language))
                                .FontSize(10f).SemiBold();
                            entry.Item().Text(DocumentTheme.FreeText(line.Dosage, language))
                                .FontSize(DocumentTheme.BodySize);
                            // A null DurationDays drops the duration line entirely. Any value
                            // present is formatted with the language culture and placed in the
                            // Doc_Prescription_Duration template.
                            if (line.DurationDays is { } days)
                            {
                                entry.Item()
                                    .Text(DocumentStrings.Format("Doc_Prescription_Duration", language,
                                        days.ToString(culture)))
                                    .FontSize(DocumentTheme.BodySize).FontColor(DocumentTheme.TextSecondary);
                            }
                        });
                    }
                });

                // Notes that are null, empty or only whitespace add no item, so no empty padded
                // gap appears.
                if (!string.IsNullOrWhiteSpace(model.Notes))
                {
                    column.Item().PaddingTop(4f, Unit.Millimetre)
                        .Text(DocumentTheme.FreeText(model.Notes, language))
                        .FontSize(DocumentTheme.BodySize).FontColor(DocumentTheme.TextSecondary);
                }

                // Two relative items split the footer width equally between the date block and the
                // signature block.
                column.Item().PaddingTop(6f, Unit.Millimetre).Row(footer =>
                {
                    footer.RelativeItem().Column(dateBlock =>
                    {
                        // The date is Latin data even in Arabic text, and reads wrong the
                        // other way round — keep it Latin regardless.
                        dateBlock.Item().Text(text =>
                        {
                            // The quoted separators fix the date as day/month/year whatever the
                            // culture, and the span forces the Inter font.
                            text.Span(DocumentStrings.Get("Doc_Date", language) + " : ")
                                .FontColor(DocumentTheme.TextSecondary);
                            text.Span(model.IssuedDate.ToString("dd'/'MM'/'yyyy", culture))
                                .FontFamily("Inter");
                        });

                        // This pattern is true exactly when NumberLine returns the real number, so
                        // the Latin style is used only for an actual number.
                        dateBlock.Item()
                            .DefaultTextStyle(payload.Number is { Length: > 0 }
                                ? DocumentTheme.LatinParagraph
                                : DocumentTheme.Body(language))
                            .Text(NumberLine(payload, language))
                            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    });

                    // The practitioner line is printed as given, without the FreeText handling
                    // used for medicines and notes.
                    footer.RelativeItem().AlignRight().Column(signature =>
                    {
                        signature.Item().Text(model.PractitionerLine).FontSize(DocumentTheme.BodySize).SemiBold();
                        signature.Item().PaddingTop(1f, Unit.Millimetre)
                            .Text(DocumentStrings.Get("Doc_Signature", language))
                            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    });
                });
            });
    }

    /// <summary>
    /// Null or empty gives the translated pending label, and otherwise the number is returned as
    /// is. The null-forgiving operator only silences the nullable warning after the check.
    /// </summary>
    private static string NumberLine(DocumentPayloadDto payload, Language language) =>
        string.IsNullOrEmpty(payload.Number)
            ? DocumentStrings.Get("Doc_NumberPending", language)
            : payload.Number!;
}
