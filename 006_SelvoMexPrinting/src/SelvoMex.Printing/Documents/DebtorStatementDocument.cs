/*
 * Builds the debtor statement on A4 pages with page numbers through DocumentScaffold.ComposePage,
 * which receives only the body. The body prints the title, patient line and issue date, then a
 * three-column table of unsettled acts closed by a total row, then a line on the last payment.
 * When installments exist, it adds a schedule table showing each installment's state. The local
 * functions HeaderCell and Amount capture the payload's language, so every header label and amount
 * uses the same localisation. BodyCell and StateKey are shared helpers for cell styling and state
 * labels.
 */
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Printing.Header;
using SelvoMex.Printing.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// The debtor statement: unsettled acts with the total due, the last payment, and the
/// installment schedule when there is one. Amounts stay LTR-isolated inside the body text.
/// </summary>
internal static class DebtorStatementDocument
{
    public static void Compose(IDocumentContainer container, DocumentPayloadDto payload, DebtorStatementDocumentDto model, PrintHeaderModel header, byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container, PageSizes.A4, marginMm: 15f,
            header: header, logo: logo,
            language: language,
            isDuplicate: payload.IsDuplicate, isTrial: payload.IsTrial,
            showFiscalLine: false, showPageNumbers: true,
            body: column =>
            {
                column.Spacing(3f, Unit.Millimetre);
                column.Item().AlignCenter()
                    .Text(DocumentStrings.Get("Doc_DebtorStatement_Title", language)).FontSize(DocumentTheme.TitleSize).Bold();
                DocumentScaffold.ComposePatientLine(column, model.Patient, language);
                column.Item().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary));
                    // The quoted-slash pattern keeps "/" as the separator in every culture, so 5
                    // March 2024 prints as 05/03/2024.
                    text.Span(DocumentStrings.Format("Doc_DebtorStatement_AsOf", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)));
                });
                column.Item().PaddingTop(3f, Unit.Millimetre).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(24f, Unit.Millimetre);
                        columns.RelativeColumn(4);
                        columns.ConstantColumn(32f, Unit.Millimetre);
                    });
                    // QuestPDF repeats cells placed in table.Header at the top of each page the
                    // table spans.
                    table.Header(headerRow =>
                    {
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColDate", false);
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColAct", false);
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColAmount", true);
                    });
                    // Each act adds exactly three cells, one full row. An empty list leaves only
                    // the header and the total row.
                    foreach (var act in model.UnsettledActs)
                    {
                        BodyCell(table).Text(act.Date.ToString("dd'/'MM'/'yyyy", culture)).FontFamily("Inter");
                        BodyCell(table).Text(act.Label.For(language));
                        BodyCell(table).AlignRight().Text(Amount(act.AmountCts));
                    }
                    // The label spans the date and act columns, and the total takes the third
                    // column, so the total row is complete and its amount sits under the act
                    // amounts.
                    table.Cell().ColumnSpan(2).PaddingTop(2f, Unit.Millimetre).AlignRight().Text(DocumentStrings.Get("Doc_DebtorStatement_TotalDue", language)).SemiBold();
                    table.Cell().PaddingTop(2f, Unit.Millimetre).AlignRight().Text(Amount(model.TotalDueCts)).FontSize(10).Bold();
                });

                column.Item().PaddingTop(4f, Unit.Millimetre).Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary));
                    // A null LastPaymentAt selects the no-payment text instead of a dated line.
                    text.Span(model.LastPaymentAt is { } last
                        ? DocumentStrings.Format("Doc_DebtorStatement_LastPayment", language, last.ToString("dd'/'MM'/'yyyy", culture))
                        : DocumentStrings.Get("Doc_DebtorStatement_NoPayment", language));
                });

                // This return exits only the body lambda. With no installments, the schedule
                // heading and table are omitted and everything above them still prints.
                if (model.Installments.Count == 0)
                {
                    return;
                }

                column.Item().PaddingTop(6f, Unit.Millimetre).Text(DocumentStrings.Get("Doc_DebtorStatement_Schedule", language)).FontSize(10).SemiBold();
                column.Item().PaddingTop(1f, Unit.Millimetre).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(24f, Unit.Millimetre);
                        columns.ConstantColumn(32f, Unit.Millimetre);
                        columns.RelativeColumn();
                    });
                    table.Header(headerRow =>
                    {
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColDueDate", false);
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColAmount", true);
                        HeaderCell(headerRow, "Doc_DebtorStatement_ColState", false);
                    });
                    // The columns here are due date, amount, then state, so each installment adds
                    // its three cells in that order.
                    foreach (var installment in model.Installments)
                    {
                        BodyCell(table).Text(installment.DueDate.ToString("dd'/'MM'/'yyyy", culture)).FontFamily("Inter");
                        BodyCell(table).AlignRight().Text(Amount(installment.AmountCts));
                        // Overdue installments are drawn in navy, and paid and upcoming ones use
                        // the secondary text colour.
                        BodyCell(table).Text(DocumentStrings.Get(StateKey(installment.State), language))
                            .FontColor(installment.State == InstallmentState.Overdue ? DocumentTheme.Navy : DocumentTheme.TextSecondary).SemiBold();
                    }
                });
            },
            false);

        // A local function may be declared after its uses, and this one reads language from
        // Compose. alignEnd right-aligns the label over amount columns.
        void HeaderCell(TableCellDescriptor row, string key, bool alignEnd)
        {
            var cell = row.Cell().Background(DocumentTheme.SurfaceAlt).Padding(1.5f, Unit.Millimetre);
            (alignEnd ? cell.AlignRight() : cell)
                .Text(DocumentStrings.Get(key, language)).FontSize(DocumentTheme.CaptionSize).SemiBold().FontColor(DocumentTheme.TextSecondary);
        }

        // The figure from MoneyFormat.FromCentimes is wrapped by DocumentTheme.Ltr before it is
        // inserted into the Doc_AmountDa template, so every amount on the page is formatted the
        // same way.
        string Amount(long centimes) =>
            DocumentStrings.Format("Doc_AmountDa", language, DocumentTheme.Ltr(MoneyFormat.FromCentimes(centimes)));
    }

    /// <summary>
    /// Cells here get full 1.5 mm padding, while the contribution sheet's cells are padded only
    /// vertically.
    /// </summary>
    private static IContainer BodyCell(TableDescriptor table) =>
        table.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border).Padding(1.5f, Unit.Millimetre);

    /// <summary>
    /// Only Paid and Overdue have their own keys. Every other value of the enum falls back to the
    /// upcoming label.
    /// </summary>
    private static string StateKey(InstallmentState state) => state switch
    {
        InstallmentState.Paid => "Doc_Installment_Paid",
        InstallmentState.Overdue => "Doc_Installment_Overdue",
        _ => "Doc_Installment_Upcoming",
    };
}
