/*
 * Draws the shared header into a QuestPDF column: a three-cell row holding the French block, a
 * fixed-width logo cell and the Arabic block, then an optional centred fiscal line, then a navy
 * hairline. Compose drives the layout. ComposeBlock, ComposeLogo and ComposeFiscalLine each fill
 * one part. ComposeFiscalLine is public, so other code can build the same fiscal text. Blank
 * fields are skipped throughout, so missing data adds no empty line.
 */
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// The document header every print shares: the cabinet logo (or its
/// monogram) between the French and Arabic identity blocks, over a hairline
/// rule. The French block is left-aligned and the Arabic block right-aligned,
/// so the two blocks are mirror images anchored on the logo.
/// </summary>
public static class PrintHeaderRenderer
{
    /// <summary>Renders the header for one document.</summary>
    public static void Compose(
        IContainer container,
        PrintHeaderModel model,
        byte[]? logo,
        Language language,
        bool showFiscalLine)
    {
        ArgumentNullException.ThrowIfNull(container);
        ArgumentNullException.ThrowIfNull(model);

        container.Column(column =>
        {
            // ContentFromLeftToRight fixes the row's direction, so French stays on the left and
            // Arabic on the right even if an enclosing element sets right-to-left.
            column.Item().ContentFromLeftToRight().Row(row =>
            {
                // Each block's text style comes from the block's own language, not from the
                // document language passed in.
                row.RelativeItem().DefaultTextStyle(DocumentTheme.HeaderBlock(Language.Fr)).Column(block =>
                    ComposeBlock(block, model.French, alignEnd: false));

                // The logo cell is a constant 18 mm with 4 mm padding on each side, leaving 10 mm
                // for the image. The two text blocks are relative items of equal weight, so they
                // split the remaining width evenly.
                row.ConstantItem(18f, Unit.Millimetre)
                    .PaddingHorizontal(4f, Unit.Millimetre)
                    .AlignMiddle()
                    .Element(logoCell => ComposeLogo(logoCell, model, logo));

                row.RelativeItem().DefaultTextStyle(DocumentTheme.HeaderBlock(Language.Ar)).Column(block =>
                    ComposeBlock(block, model.Arabic, alignEnd: true));
            });

            // The fiscal line needs both the caller's flag and a non-null result. When either is
            // missing, no item is added, not even its top padding.
            if (showFiscalLine)
            {
                var fiscalLine = ComposeFiscalLine(model, language);
                if (fiscalLine is not null)
                {
                    column.Item().PaddingTop(2f, Unit.Millimetre)
                        .AlignCenter().Text(fiscalLine).FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }
            }

            // The rule is always added last, after the fiscal line if there is one.
            column.Item().PaddingTop(2f, Unit.Millimetre)
                .LineHorizontal(0.5f).LineColor(DocumentTheme.Navy);
        });
    }

    /// <summary>
    /// The fiscal-identity line: NIF, NIS and tax article with their printed
    /// labels, or <c>null</c> when no fiscal identity is configured.
    /// </summary>
    public static string? ComposeFiscalLine(PrintHeaderModel model, Language language)
    {
        ArgumentNullException.ThrowIfNull(model);

        var fiscal = model.Fiscal;
        // The three parts are built independently, and each is null when its value is blank. How
        // they are combined is left to PrintHeaderComposer.JoinValues.
        if (fiscal is null) return null;

        return PrintHeaderComposer.JoinValues(
            Labelled("Doc_FiscalNif", fiscal.Nif, language),
            Labelled("Doc_FiscalNis", fiscal.Nis, language),
            Labelled("Doc_FiscalArticle", fiscal.TaxArticle, language));
    }

    private static string? Labelled(string key, string? value, Language language)
    {
        // The label is looked up in the requested language. Only the value, not the label, passes
        // through DocumentTheme.Ltr.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : $"{DocumentStrings.Get(key, language)} {DocumentTheme.Ltr(value)}";
    }

    private static void ComposeBlock(
        ColumnDescriptor column,
        PrintHeaderBlock block,
        bool alignEnd)
    {
        // Null or whitespace values add no column item. Semibold lines keep the default colour,
        // and the other lines use the secondary colour.
        void Line(string? value, float size, bool semiBold)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var text = Align(column.Item()).Text(value).FontSize(size);
            if (semiBold) text.SemiBold();
            else text.FontColor(DocumentTheme.TextSecondary);
        }

        // alignEnd is true only for the Arabic block, which is right-aligned.
        IContainer Align(IContainer item) => alignEnd ? item.AlignRight() : item.AlignLeft();

        Line(block.Name, 10f, semiBold: true);
        Line(block.PractitionerLine, 8f, semiBold: false);
        Line(block.Address, 8f, semiBold: false);

        // The contact line overrides the block's language style with the Latin paragraph style and
        // uses caption size.
        if (!string.IsNullOrWhiteSpace(block.Contact))
        {
            Align(column.Item()).DefaultTextStyle(DocumentTheme.LatinParagraph)
                .Text(block.Contact).FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
        }
    }

    private static void ComposeLogo(IContainer container, PrintHeaderModel model, byte[]? logo)
    {
        // Logo bytes take precedence over the monogram. An empty array is treated like null.
        if (logo is { Length: > 0 })
        {
            container.Image(logo).FitArea();
            return;
        }

        // With no logo and an empty monogram, the cell stays blank but keeps its 18 mm width.
        if (model.Monogram.Length == 0) return;

        container.Height(18f, Unit.Millimetre).AlignMiddle().AlignCenter()
            .Text(model.Monogram)
            .FontFamily("Inter")
            .FontSize(DocumentTheme.TitleSize)
            .Bold()
            .FontColor(DocumentTheme.Navy);
    }
}
