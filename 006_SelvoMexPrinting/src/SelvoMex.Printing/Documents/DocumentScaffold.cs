/*
 * Builds the QuestPDF page shell shared by the clinical documents and the patient line placed
 * inside their body. ComposePage sets the page geometry and default text style, then fills three
 * regions. The header comes from PrintHeaderRenderer. The content area layers optional duplicate
 * and trial watermarks with the caller's body column. An optional footer carries the advisory
 * lines and page numbers. ComposePatientLine writes the name line, then adds an age/weight line
 * only when FormatAge or the caller supplies a value.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>The shared page shell for every clinical document: the standard header, the
/// document body, the duplicate/trial watermarks, the patient line and the page footer.</summary>
internal static class DocumentScaffold
{
    /// <summary>
    /// Rotation in degrees passed to Rotate for the trial stamp, so it sits diagonally across the
    /// content area.
    /// </summary>
    private const float TrialWatermarkAngle = -30f;

    /// <summary>
    /// The isDuplicate and isTrial flags are independent, so both watermarks can appear on the same
    /// page. The caller's body delegate receives the column on the primary layer and adds its own
    /// items there.
    /// </summary>
    public static void ComposePage(
        IDocumentContainer container,
        PageSize size,
        float marginMm,
        PrintHeaderModel header,
        byte[]? logo,
        Language language,
        bool isDuplicate,
        bool isTrial,
        bool showFiscalLine,
        bool showPageNumbers,
        Action<ColumnDescriptor> body,
        bool showAdvisoryFooter = false)
    {
        container.Page(page =>
        {
            page.Size(size);
            page.Margin(marginMm, Unit.Millimetre);
            page.PageColor(Colors.White);
            // Only Arabic mirrors the page layout; every other language keeps the default
            // left-to-right flow.
            if (language == Language.Ar)
            {
                page.ContentFromRightToLeft();
            }

            page.DefaultTextStyle(DocumentTheme.Body(language));

            page.Header().Element(headerContainer =>
                PrintHeaderRenderer.Compose(headerContainer, header, logo, language, showFiscalLine));

            // The watermark layers are declared before the primary layer, so QuestPDF paints them
            // beneath the body. The primary layer alone decides the content size.
            page.Content().PaddingTop(4, Unit.Millimetre).Layers(layers =>
            {
                if (isDuplicate)
                {
                    layers.Layer().Element(watermark => ComposeWatermark(watermark, language));
                }

                if (isTrial)
                {
                    layers.Layer().Element(ComposeTrialWatermark);
                }

                layers.PrimaryLayer().Column(body);
            });

            // The advisory footer prints the fiscal disclaimer line in both French and Arabic.
            if (showPageNumbers || showAdvisoryFooter)
            {
                // The footer is created only when at least one of the two flags is set, so a page
                // without either reserves no footer space.
                page.Footer().PaddingTop(3, Unit.Millimetre).Column(footer =>
                {
                    if (showAdvisoryFooter)
                    {
                        // The advisory is always printed twice, in French then Arabic, whatever
                        // the document language. Each line uses its own script's font family.
                        footer.Item().AlignCenter()
                            .Text(DocumentStrings.Get("Doc_Fiscal_Advisory", Language.Fr))
                            .FontFamily(PrintingFonts.FamilyFor(Language.Fr)).FontSize(DocumentTheme.CaptionSize)
                            .FontColor(DocumentTheme.TextSecondary);
                        footer.Item().AlignCenter()
                            .Text(DocumentStrings.Get("Doc_Fiscal_Advisory", Language.Ar))
                            .FontFamily(PrintingFonts.FamilyFor(Language.Ar)).FontSize(DocumentTheme.CaptionSize)
                            .FontColor(DocumentTheme.TextSecondary);
                    }

                    if (showPageNumbers)
                    {
                        // Renders the localized page label followed by "current / total", for
                        // example "<label> 2 / 5" on the second page of five.
                        footer.Item().AlignCenter().Text(text =>
                        {
                            text.DefaultTextStyle(style => style.FontSize(DocumentTheme.CaptionSize)
                                .FontColor(DocumentTheme.TextSecondary));
                            text.Span(DocumentStrings.Get("Doc_PageLabel", language));
                            text.Span(" ");
                            text.CurrentPageNumber();
                            text.Span(" / ");
                            text.TotalPages();
                        });
                    }
                });
            }
        });
    }

    /// <summary>
    /// The trial stamp is always bilingual, French over Arabic, with a smaller French product line
    /// under them. The whole group is centred and rotated by TrialWatermarkAngle.
    /// </summary>
    private static void ComposeTrialWatermark(IContainer container)
    {
        container.AlignCenter().AlignMiddle().Rotate(TrialWatermarkAngle).Column(column =>
        {
            column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_TrialWatermark", Language.Fr))
                .FontFamily(PrintingFonts.FamilyFor(Language.Fr))
                .FontSize(DocumentTheme.TrialWatermarkSize).Bold()
                .FontColor(DocumentTheme.TrialWatermark);
            column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_TrialWatermark", Language.Ar))
                .FontFamily(PrintingFonts.FamilyFor(Language.Ar))
                .FontSize(DocumentTheme.TrialWatermarkSize).Bold()
                .FontColor(DocumentTheme.TrialWatermark);
            column.Item().PaddingTop(1, Unit.Millimetre).AlignCenter()
                .Text(DocumentStrings.Get("Doc_TrialWatermarkProduct", Language.Fr))
                .FontFamily(PrintingFonts.FamilyFor(Language.Fr))
                .FontSize(DocumentTheme.BodySize).FontColor(DocumentTheme.TrialWatermark);
        });
    }

    private static void ComposeWatermark(IContainer container, Language language)
    {
        // Unlike the trial stamp, the duplicate mark uses only the document's language, centred in
        // large light ink.
        container.AlignCenter().AlignMiddle().Text(DocumentStrings.Get("Doc_Duplicata", language))
            .FontFamily(PrintingFonts.FamilyFor(language)).FontSize(DocumentTheme.WatermarkSize).Bold()
            .FontColor(DocumentTheme.Watermark);
    }

    /// <summary>Renders the "Patient : [name]" line, shared by every clinical document.</summary>
    public static void ComposePatientLine(ColumnDescriptor column, DocumentPatientDto patient, Language language,
        double? weightKg = null)
    {
        column.Item().Text(text =>
        {
            text.Span(DocumentStrings.Get("Doc_Patient", language) + " : ")
                .FontColor(DocumentTheme.TextSecondary);
            text.Span(patient.FullName).FontSize(DocumentTheme.HeaderNameSize).SemiBold();
        });

        // Age and (optional) weight ride on a second line under the name. The values are set
        // in the Latin face (FontFamily "Inter") even inside an Arabic run.
        string? age = FormatAge(patient, language);
        // With neither an age nor a weight there is no second line at all.
        if (age is null && weightKg is null)
        {
            return;
        }

        column.Item().Text(text =>
        {
            // The flag records whether an age span was written, so the " · " separator appears
            // only between age and weight.
            var any = false;
            if (age is not null)
            {
                text.Span(DocumentStrings.Get("Doc_Prescription_Age", language) + " : ")
                    .FontColor(DocumentTheme.TextSecondary);
                text.Span(age).FontFamily("Inter");
                any = true;
            }

            if (weightKg is not null)
            {
                if (any) { text.Span(" · ").FontColor(DocumentTheme.TextSecondary); }
                text.Span(DocumentStrings.Get("Doc_Prescription_Weight", language) + " : ")
                    .FontColor(DocumentTheme.TextSecondary);
                // Weight keeps at most one decimal in the language's culture, so 72.0 prints "72"
                // and 3.5 prints "3,5" under fr-FR.
                text.Span(DocumentStrings.Format(
                        "Doc_Prescription_WeightValue",
                        language,
                        weightKg.Value.ToString("0.#", DocumentTheme.CultureFor(language))))
                    .FontFamily("Inter");
            }
        });
    }

    private static string? FormatAge(DocumentPatientDto patient, Language language)
    {
        var culture = DocumentTheme.CultureFor(language);
        // A positive year count wins. A child with AgeYears 0 and AgeMonths 7 therefore falls
        // through to the months wording "7".
        if (patient.AgeYears is { } years && years > 0)
        {
            return DocumentStrings.Format("Doc_Prescription_AgeYears", language,
                years.ToString(culture));
        }

        if (patient.AgeMonths is { } months)
        {
            return DocumentStrings.Format("Doc_Prescription_AgeMonths", language,
                months.ToString(culture));
        }

        // Reached only when there are no months and the year count is absent or not positive.
        // AgeYears 0 still prints as a year count "0", and a missing AgeYears gives null, which
        // hides the age.
        return patient.AgeYears is { } y ? DocumentStrings.Format("Doc_Prescription_AgeYears", language,
            y.ToString(culture)) : null;
    }
}
