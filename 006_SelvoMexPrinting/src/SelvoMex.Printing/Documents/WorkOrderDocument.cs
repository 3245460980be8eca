/*
 * Lays out a dental work order on an A5 page through QuestPDF. Page framing, header and logo are
 * left to DocumentScaffold.ComposePage, and this code supplies the body column: the title and
 * number, then a laboratory box beside a fixed-width date cartouche, then the optional patient
 * line, the work details, optional notes and a footer with the signature area. The local functions
 * Date, Money, PractitionerLine and Labelled capture language, culture and header, so every label
 * and value on the page is localised the same way. Optional fields are printed only when they hold
 * something.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Clinical;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

internal static class WorkOrderDocument
{
    /// <summary>
    /// Width of the right-hand date column. The laboratory box is a RelativeItem, so it takes
    /// whatever row width is left.
    /// </summary>
    private const float CartoucheWidthMm = 46;
    /// <summary>
    /// Height of the signature box under the practitioner name. The caption sits at its top and the
    /// rest stays blank.
    /// </summary>
    private const float SignatureHeightMm = 18;

    /// <summary>
    /// Language and the duplicate and trial flags come from payload, the content comes from model,
    /// and header serves both the scaffold and PractitionerLine.
    /// </summary>
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        WorkOrderDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        // Used only by the Date local function, so every printed date follows this culture.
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
            false,
            false,
            column =>
            {
                column.Spacing(2, Unit.Millimetre);
                column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_WorkOrder_Title", language))
                    .Bold().FontSize(DocumentTheme.TitleSize);
                // The number is always set in the Latin paragraph style, whatever the document
                // language.
                column.Item().AlignCenter()
                    .DefaultTextStyle(DocumentTheme.LatinParagraph)
                    .Text(model.Number)
                    .FontSize(10)
                    .FontColor(DocumentTheme.TextSecondary);

                column.Item().PaddingTop(3, Unit.Millimetre).Row(row =>
                {
                    row.RelativeItem().Border(0.5f).BorderColor(DocumentTheme.Border)
                        .Background(DocumentTheme.SurfaceAlt)
                        .Padding(2, Unit.Millimetre)
                        .Column(recipient =>
                        {
                            recipient.Item().Text(DocumentStrings.Get("Doc_WorkOrder_Recipient", language))
                                .FontSize(DocumentTheme.CaptionSize)
                                .FontColor(DocumentTheme.TextSecondary);
                            recipient.Item().Text(DocumentTheme.FreeText(model.LaboratoryName, language))
                                .SemiBold().FontSize(10);

                            // Phone and address lines appear only when they are not blank. The
                            // phone goes through DocumentTheme.Ltr and uses the Inter font, while
                            // the address uses the language-aware FreeText.
                            if (!string.IsNullOrWhiteSpace(model.LaboratoryPhone))
                            {
                                Labelled(
                                    recipient,
                                    "Doc_WorkOrder_LaboratoryPhone",
                                    DocumentTheme.Ltr(model.LaboratoryPhone),
                                    true);
                            }
                            if (!string.IsNullOrWhiteSpace(model.LaboratoryAddress))
                            {
                                recipient.Item().Text(DocumentTheme.FreeText(model.LaboratoryAddress, language))
                                    .FontSize(DocumentTheme.CaptionSize)
                                    .FontColor(DocumentTheme.TextSecondary);
                            }
                        });

                    row.ConstantItem(CartoucheWidthMm, Unit.Millimetre).PaddingLeft(3, Unit.Millimetre)
                        .Column(dates =>
                        {
                            // Impression and sent dates are nullable and each gets a line only
                            // when set, while the promised date is always printed. With only
                            // PromisedDate filled, the cartouche holds a single line.
                            if (model.ImpressionDate is { } impression)
                            {
                                Labelled(dates, "Doc_WorkOrder_ImpressionDate", Date(impression), true);
                            }
                            if (model.SentAt is { } sent)
                            {
                                Labelled(dates, "Doc_WorkOrder_SentAt", Date(sent), true);
                            }
                            // Built inline instead of through Labelled because the promised date
                            // is Bold rather than SemiBold.
                            dates.Item().Text(text =>
                            {
                                text.Span(DocumentStrings.Get("Doc_WorkOrder_PromisedDate", language) + " : ")
                                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                                text.Span(Date(model.PromisedDate)).FontSize(DocumentTheme.CaptionSize)
                                    .FontFamily("Inter")
                                    .Bold();
                            });
                        });
                });

                // The patient block is skipped entirely when there is no patient, and its layout
                // belongs to the scaffold.
                if (model.Patient is not null)
                {
                    column.Item().PaddingTop(3, Unit.Millimetre)
                        .Column(patient => DocumentScaffold.ComposePatientLine(patient, model.Patient, language));
                }

                column.Item().PaddingTop(3, Unit.Millimetre)
                    .Text(DocumentStrings.Get("Doc_WorkOrder_Work", language))
                    .SemiBold().FontSize(10);
                column.Item().Column(work =>
                {
                    work.Spacing(1, Unit.Millimetre);
                    // Work type is the only work field printed unconditionally. Material, shade
                    // and teeth each need non-blank text.
                    Labelled(work, "Doc_WorkOrder_WorkType", DocumentTheme.FreeText(model.WorkType, language));
                    if (!string.IsNullOrWhiteSpace(model.Material))
                    {
                        Labelled(work, "Doc_WorkOrder_Material", DocumentTheme.FreeText(model.Material, language));
                    }
                    if (!string.IsNullOrWhiteSpace(model.Shade))
                    {
                        Labelled(work, "Doc_WorkOrder_Shade", DocumentTheme.FreeText(model.Shade, language));
                    }
                    if (!string.IsNullOrWhiteSpace(model.TeethFdi))
                    {
                        Labelled(work, "Doc_WorkOrder_Teeth", DocumentTheme.Ltr(model.TeethFdi), true);
                    }
                    // The cost line depends on ShowCost, not on the amount, so a zero cost is
                    // still printed when the flag is set.
                    if (model.ShowCost)
                    {
                        Labelled(work, "Doc_WorkOrder_Cost", Money(model.CostCts));
                    }
                });

                // The notes caption and body are separate items, so the column spacing applies
                // between them.
                if (!string.IsNullOrWhiteSpace(model.Notes))
                {
                    column.Item().PaddingTop(3, Unit.Millimetre).Text(DocumentStrings.Get("Doc_WorkOrder_Notes", language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    column.Item().Text(DocumentTheme.FreeText(model.Notes, language)).FontSize(DocumentTheme.BodySize).LineHeight(1.4f);
                }

                // The extra top padding separates the footer, with the issue date on the left and
                // the signature column on the right.
                column.Item().PaddingTop(8, Unit.Millimetre).Row(footer =>
                {
                    footer.RelativeItem().Text(DocumentStrings.Format("Doc_IssuedOn", language, Date(model.IssuedOn)))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                    footer.RelativeItem().AlignRight().Column(signature =>
                    {
                        var practitioner = PractitionerLine();
                        // No name line is printed when the selected header block yields null or an
                        // empty string.
                        if (!string.IsNullOrEmpty(practitioner))
                        {
                            signature.Item().Text(DocumentTheme.FreeText(practitioner, language)).SemiBold().FontSize(DocumentTheme.BodySize);
                        }
                        signature.Item().PaddingTop(1, Unit.Millimetre).Height(SignatureHeightMm, Unit.Millimetre)
                            .Text(DocumentStrings.Get("Doc_Signature", language)).FontSize(DocumentTheme.CaptionSize)
                            .FontColor(DocumentTheme.TextSecondary);
                    });
                });
            });

        // The quoted slashes are literal, so the culture's date separator cannot replace them. The
        // output is always two-digit day, two-digit month and four-digit year.
        string Date(DateOnly value) => value.ToString("dd'/'MM'/'yyyy", culture);
        // The centime amount is formatted by MoneyFormat.FromCentimes, wrapped with Ltr, then
        // placed into the Doc_AmountDa template.
        string Money(long centimes) => DocumentStrings.Format("Doc_AmountDa", language, DocumentTheme.Ltr(MoneyFormat.FromCentimes(centimes)));
        string PractitionerLine()
        {
            // Only Language.Ar picks the Arabic block, and every other language falls back to the
            // French one.
            var block = language == SelvoMex.Domain.Enums.Language.Ar ? header.Arabic : header.French;
            // Name is used only when PractitionerLine is null. An empty PractitionerLine is
            // returned as is, and the caller then skips it.
            return block.PractitionerLine ?? block.Name;
        }

        // Writes a caption label followed by " : " and a semi-bold value on one text line. Callers
        // set latin for phone numbers, dates and FDI teeth so those values use the Inter font.
        void Labelled(ColumnDescriptor target, string labelKey, string value, bool latin = false)
        {
            target.Item().Text(text =>
            {
                text.Span(DocumentStrings.Get(labelKey, language) + " : ")
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                // The span is kept in a variable so the font family can be applied afterwards,
                // only when latin is set.
                var fragment = text.Span(value).SemiBold().FontSize(DocumentTheme.BodySize);
                if (latin)
                {
                    fragment.FontFamily("Inter");
                }
            });
        }
    }
}
