/*
 * Lays out a one-page A4 cash-flow summary for a date range through DocumentScaffold.ComposePage.
 * It prints a title and period, a two-column table of revenue, expense and net amounts, then
 * optional tables of expenses by category and revenues by payment method, each row with a line
 * count and an amount. The local helpers share the captured language and culture, so every label,
 * count and amount uses the payload's language. Amounts arrive as long centime values and are only
 * formatted here; nothing is summed or recomputed.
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

/// <summary>
/// The period cash-flow report (A4 portrait).
/// Title + period + the revenue / expense / net figures, then the
/// By-category and By-method sub-tables; numerals stay Latin inside Arabic text.
/// </summary>
internal static class StockPeriodReportDocument
{
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        StockPeriodReportDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        // Culture drives the dates and the line counts in the sub-tables; money goes through
        // MoneyFormat instead.
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container, PageSizes.A4, marginMm: 15f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial, false, true,
            column =>
            {
                column.Spacing(3f, Unit.Millimetre);

                column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_StockPeriod_Title", language))
                    .FontSize(DocumentTheme.TitleSize).Bold();
                // The quoted slashes are literal, so dates always read dd/MM/yyyy whatever date
                // separator the culture has.
                column.Item().AlignCenter().Text(DocumentStrings.Format(
                        "Doc_StockPeriod_Period", language,
                        model.From.ToString("dd'/'MM'/'yyyy", culture),
                        model.To.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

                column.Item().PaddingTop(4f, Unit.Millimetre).Table(table =>
                {
                    // The label column takes the remaining width (relative weight 3) and the
                    // amount column is fixed at 45 mm, so amounts line up vertically.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3f);
                        columns.ConstantColumn(45f, Unit.Millimetre);
                    });

                    Row(table, "Doc_StockPeriod_Revenue", model.RevenueCts);
                    Row(table, "Doc_StockPeriod_Expense", model.ExpenseCts);
                    // Net is printed exactly as supplied in NetCts; it is not derived from revenue
                    // minus expense here, and only this row is emphasised.
                    Row(table, "Doc_StockPeriod_Net", model.NetCts, emphasis: true);
                });

                // Each category entry becomes a (label, amount, count) tuple; the label is
                // resolved in the payload language via Label.For.
                Section(column, "Doc_StockPeriod_ByCategory",
                    model.ExpensesByCategory.Select(c => (c.Label.For(language), c.AmountCts, c.LineCount)).ToList());
                // Payment methods have no stored label, so each enum value is mapped to a resource
                // key by MethodKey and then localised.
                Section(column, "Doc_StockPeriod_ByMethod",
                    model.RevenuesByMethod.Select(m => (DocumentStrings.Get(MethodKey(m.Method), language), m.AmountCts, m.LineCount)).ToList());

                column.Item().PaddingTop(8f, Unit.Millimetre).AlignRight()
                    .Text(DocumentStrings.Format("Doc_IssuedOn", language,
                        model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            });

        // Shared cell style for the sub-table rows: hairline bottom border and 1.5 mm padding.
        IContainer BodyCell(TableDescriptor table) =>
            table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(DocumentTheme.Border)
                .Padding(1.5f, Unit.Millimetre);

        // Adds one label/amount pair. Each call fills exactly two cells, matching the two defined
        // columns, so the table stays aligned.
        void Row(TableDescriptor table, string key, long amountCts, bool emphasis = false)
        {
            var label = table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(DocumentTheme.Border)
                .Padding(2f, Unit.Millimetre).Text(DocumentStrings.Get(key, language));
            var value = table.Cell().BorderBottom(0.5f, Unit.Point).BorderColor(DocumentTheme.Border)
                .Padding(2f, Unit.Millimetre).AlignRight().Text(Money(amountCts));
            // Styling is applied after both cells are created. Plain rows keep default text, and
            // emphasised rows switch both descriptors to 10 pt bold.
            if (!emphasis)
                return;
            label.FontSize(10f).Bold();
            value.FontSize(10f).Bold();
        }

        void Section(
            ColumnDescriptor column, string titleKey,
            IReadOnlyList<(string Label, long AmountCts, int LineCount)> rows)
        {
            // An empty list prints neither the heading nor the table, so a period without expenses
            // or revenues shows no empty section.
            if (rows.Count == 0)
                return;
            column.Item().PaddingTop(6f, Unit.Millimetre)
                .Text(DocumentStrings.Get(titleKey, language)).FontSize(10f).SemiBold();
            column.Item().PaddingTop(1f, Unit.Millimetre).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(3f);
                    columns.ConstantColumn(20f, Unit.Millimetre);
                    columns.ConstantColumn(40f, Unit.Millimetre);
                });
                // Each row emits three cells, matching the three-column definition: label, line
                // count (20 mm) and amount (40 mm).
                foreach (var row in rows)
                {
                    BodyCell(table).Text(DocumentTheme.FreeText(row.Label, language));
                    // The count is wrapped with Ltr so digits keep left-to-right order inside
                    // right-to-left text.
                    BodyCell(table).AlignRight()
                        .Text(DocumentTheme.Ltr(row.LineCount.ToString(culture))).FontColor(DocumentTheme.TextSecondary);
                    BodyCell(table).AlignRight().Text(Money(row.AmountCts));
                }
            });
        }

        // Formats centimes via MoneyFormat.FromCentimes, isolates the result as left-to-right,
        // then inserts it into the localised Doc_AmountDa pattern.
        string Money(long centimes) =>
            DocumentStrings.Format("Doc_AmountDa", language, DocumentTheme.Ltr(MoneyFormat.FromCentimes(centimes)));

        // Any method not listed, including undefined enum values, falls back to the cash label
        // rather than throwing.
        static string MethodKey(PaymentMethod method) => method switch
        {
            PaymentMethod.Card => "Doc_PaymentMethod_Card",
            PaymentMethod.Cheque => "Doc_PaymentMethod_Cheque",
            PaymentMethod.BankTransfer => "Doc_PaymentMethod_BankTransfer",
            _ => "Doc_PaymentMethod_Cash",
        };
    }
}
