/*
 * Lays out a tabular report inside the shared page scaffold: A4 portrait or landscape, 15 mm
 * margins, page numbers and no fiscal line. The body holds the title, code, optional period and
 * filter lines, then either the table or an empty-report message, an optional totals table, and
 * the issue date. The column count comes from ColumnHeaders. NumericColumns computes one numeric
 * flag per column, and the main table and the totals table share these flags so their widths
 * match. Every cell's text goes through CellText.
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
/// A tabular report as a PDF: a centred title, the period and filter labels,
/// one bordered table with a shaded totals row, and the issue date.
/// Landscape when the report asks for it.
/// </summary>
internal static class ReportDocumentPdf
{
    /// <summary>
    /// Relative width weights. For example, headers [Name, Qty, Amount] with the last two numeric
    /// give 3:2:2, so Name gets 3/7 of the width.
    /// </summary>
    private const int TextColumnWeight = 3;
    private const int NumericColumnWeight = 2;
    private const string FilterSeparator = " · ";
    /// <summary>
    /// Shared filler for missing cells. It is non-numeric, so it renders through FreeText,
    /// left-aligned.
    /// </summary>
    private static readonly ReportCellDto Blank = new(string.Empty, IsNumeric: false);

    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        ReportDocumentDto model,
        PrintHeaderModel header,
        byte[]? logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);
        // Computed once and indexed by column in both Table and TotalsRow. Its length always
        // equals ColumnHeaders.Count.
        var numeric = NumericColumns(model);
        var columnCount = model.ColumnHeaders.Count;

        DocumentScaffold.ComposePage(
            container,
            model.IsLandscape ? PageSizes.A4.Landscape() : PageSizes.A4,
            marginMm: 15f,
            header,
            logo,
            language,
            payload.IsDuplicate,
            payload.IsTrial,
            showFiscalLine: false,
            showPageNumbers: true,
            body: column =>
            {
                column.Spacing(3f, Unit.Millimetre);

                column.Item().AlignCenter().Text(model.Title).FontSize(DocumentTheme.TitleSize).Bold();
                column.Item().AlignCenter().Text(DocumentTheme.Ltr(model.ReportCode))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

                if (!string.IsNullOrWhiteSpace(model.PeriodLabel))
                {
                    column.Item().AlignCenter().Text(DocumentTheme.FreeText(model.PeriodLabel, language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }

                if (model.FilterLabels.Count > 0)
                {
                    // The filters are joined with " · ", inserted into the Doc_Report_Filters
                    // format, and then passed through FreeText.
                    var filters = string.Join(FilterSeparator, model.FilterLabels);
                    column.Item().PaddingTop(1f, Unit.Millimetre).AlignCenter()
                        .Text(DocumentTheme.FreeText(
                            DocumentStrings.Format("Doc_Report_Filters", language, filters), language))
                        .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                }

                // With no rows, only the message is shown. The totals are skipped as well, even if
                // TotalCells is not empty.
                if (model.Rows.Count == 0)
                {
                    column.Item().PaddingTop(12f, Unit.Millimetre).AlignCenter()
                        .Text(DocumentStrings.Get("Doc_Report_Empty", language))
                        .FontSize(DocumentTheme.BodySize).FontColor(DocumentTheme.TextSecondary);
                }
                else
                {
                    column.Item().PaddingTop(4f, Unit.Millimetre).Table(Table);
                    // The totals are a separate table below the main one. TotalsRow repeats the
                    // same column weights so its cells line up with the table above.
                    if (model.TotalCells.Count > 0)
                    {
                        TotalsRow(column, model, numeric, language);
                    }
                }

                // The quoted slashes keep '/' as the separator whatever the culture's date
                // separator is.
                column.Item().PaddingTop(8f, Unit.Millimetre).AlignRight()
                    .Text(DocumentStrings.Format(
                        "Doc_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            });

        void Table(TableDescriptor table)
        {
            table.ColumnsDefinition(columns =>
            {
                for (var index = 0; index < columnCount; index++)
                {
                    columns.RelativeColumn(numeric[index] ? NumericColumnWeight : TextColumnWeight);
                }
            });

            table.Header(header =>
            {
                for (var index = 0; index < columnCount; index++)
                {
                    // Header cells are right-aligned when their whole column is numeric.
                    HeaderCell(header, model.ColumnHeaders[index], alignEnd: numeric[index]);
                }
            });

            foreach (var row in model.Rows)
            {
                for (var index = 0; index < columnCount; index++)
                {
                    // QuestPDF places cells in order without explicit positions, so each row must
                    // yield exactly columnCount cells. Short rows are padded with Blank, and cells
                    // beyond columnCount are dropped.
                    BodyCell(table, index < row.Count ? row[index] : Blank, language);
                }
            }
        }

        void HeaderCell(TableCellDescriptor row, string label, bool alignEnd)
        {
            // Non-numeric headers get no explicit alignment and keep the container's default.
            var cell = ApplyAlignment(row.Cell().Background(DocumentTheme.SurfaceAlt).Padding(1.5f, Unit.Millimetre));
            cell.Text(DocumentTheme.FreeText(label, language))
                .SemiBold().FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

            IContainer ApplyAlignment(IContainer item) => alignEnd ? item.AlignRight() : item;
        }
    }

    /// <summary>
    /// Builds a one-row table on the shaded surface. Widths follow the column flags, but each
    /// cell's alignment follows that cell's own IsNumeric flag.
    /// </summary>
    private static void TotalsRow(
        ColumnDescriptor column,
        ReportDocumentDto model,
        bool[] numeric,
        Language language)
    {
        column.Item().Table(totals =>
        {
            totals.ColumnsDefinition(columns =>
            {
                for (var index = 0; index < model.ColumnHeaders.Count; index++)
                {
                    columns.RelativeColumn(numeric[index] ? NumericColumnWeight : TextColumnWeight);
                }
            });

            for (var index = 0; index < model.ColumnHeaders.Count; index++)
            {
                // Missing total cells become Blank, so the row always spans every column.
                var cell = index < model.TotalCells.Count ? model.TotalCells[index] : Blank;
                var body = totals.Cell().Background(DocumentTheme.SurfaceAlt).Padding(1.5f, Unit.Millimetre);
                body = cell.IsNumeric ? (IContainer)body.AlignRight() : body;
                body.Text(CellText(cell, language)).Bold().FontSize(DocumentTheme.BodySize);
            }
        });
    }

    private static void BodyCell(TableDescriptor table, ReportCellDto cell, Language language)
    {
        // Each body cell carries a 0.5-point bottom border, which draws the row separators.
        var box = table.Cell()
            .BorderBottom(0.5f)
            .BorderColor(DocumentTheme.Border)
            .Padding(1.5f, Unit.Millimetre);

        // Numeric cells are right-aligned and use the Inter font. Other cells keep the default
        // alignment and font.
        IContainer body = cell.IsNumeric ? box.AlignRight() : box;
        var text = body.Text(CellText(cell, language));

        if (cell.IsNumeric)
        {
            text.FontFamily("Inter");
        }
    }

    private static bool[] NumericColumns(ReportDocumentDto model)
    {
        var columnCount = model.ColumnHeaders.Count;
        var numeric = new bool[columnCount];
        for (var index = 0; index < columnCount; index++)
        {
            // A column is numeric only if every row has a cell at that index and that cell is
            // numeric. With rows [["A","1"],["B"]], column 1 is false because the second row is
            // too short. With no rows at all, every flag is false.
            numeric[index] = model.Rows.Count > 0 && model.Rows.All(row =>
                index < row.Count && row[index].IsNumeric);
        }

        return numeric;
    }

    private static string CellText(ReportCellDto cell, Language language)
    {
        // Numeric text goes through Ltr. Other text goes through FreeText with the document
        // language.
        return cell.IsNumeric ? DocumentTheme.Ltr(cell.Text) : DocumentTheme.FreeText(cell.Text, language);
    }
}
