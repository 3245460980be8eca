/*
 * Lays out one month's ledger as an A4 QuestPDF page with page numbers and a fiscal line: a
 * centred title and month heading, a provisional notice while the month is unlocked, a revenue
 * table, an expense table, and an issue date. Compose passes a column-building callback to
 * DocumentScaffold.ComposePage. Inside it, SectionTable renders each section and calls
 * DailySubtotal whenever the entry date changes. MethodKey and Amount turn payment methods and
 * centime amounts into display text.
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
/// Ledger book — produit des recettes / dépenses du mois ([FR-05.09], [FR-08.13]).
/// </summary>
internal static class LedgerBookDocument
{
    /// <summary>
    /// Builds the whole ledger into the container. The payload supplies the language and the
    /// duplicate and trial flags, while the model supplies the month, lock state, lines and totals.
    /// Section totals are printed as the model gives them and are not re-summed from the lines.
    /// </summary>
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        LedgerBookDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        // The culture is resolved once and reused for the month name, order numbers and dates, so
        // the whole page follows one locale.
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(
            container, PageSizes.A4, 15f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial, showFiscalLine: true, showPageNumbers: true,
            column =>
            {
                // Pleine largeur, sans bordure : les règles des tableaux de section
                // suffisent à encadrer — une enveloppe se superposerait.
                column.Spacing(3);
                column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_Ledger_Title", language)).FontSize(DocumentTheme.TitleSize).Bold();
                // Day 1 is used only to build a valid DateOnly for the month, and "MMMM yyyy"
                // prints the culture's full month name and the year. A Month outside 1–12 makes
                // the DateOnly constructor throw.
                column.Item().AlignCenter().Text(new DateOnly(model.Year, model.Month, 1).ToString("MMMM yyyy", culture))
                    .FontSize(10).FontColor(DocumentTheme.TextSecondary);
                // Only an unlocked month gets the provisional notice in the danger colour, and a
                // locked month prints without it.
                if (!model.IsLocked)
                {
                    column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_Fiscal_Provisional", language))
                        .FontSize(DocumentTheme.CaptionSize).Bold().FontColor(DocumentTheme.Danger);
                }

                // Renders one section: its title, then either an empty-state caption or a table.
                // An empty list produces no table and no monthly total row. detailHeaderKey names
                // the fourth column: method for revenues, category for expenses.
                void SectionTable(string titleKey, IReadOnlyList<LedgerLineDto> lines, long totalCts, string detailHeaderKey)
                {
                    column.Item().PaddingTop(5).Text(DocumentStrings.Get(titleKey, language)).FontSize(10).SemiBold();
                    if (lines.Count == 0)
                    {
                        column.Item().Text(DocumentStrings.Get("Doc_Ledger_Empty", language)).FontSize(DocumentTheme.CaptionSize)
                            .FontColor(DocumentTheme.TextSecondary);
                        return;
                    }

                    // Cells flow left to right into five columns, so every row must place exactly
                    // five cells. Entry rows place five, and the subtotal and total rows place 4 +
                    // 1, which keeps all amounts in the right-hand column.
                    column.Item().PaddingTop(1).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(12, Unit.Millimetre); // numéro d'ordre
                            columns.ConstantColumn(20, Unit.Millimetre); // date
                            columns.RelativeColumn(3);    // libellé
                            columns.RelativeColumn(1.4f); // mode de paiement / catégorie
                            columns.ConstantColumn(32, Unit.Millimetre); // montant (colonne collée à droite)
                        });

                        // Heading cells get a heavier bottom rule (1) than body rows (0.5), which
                        // separates the header from the entries.
                        static IContainer HeaderCell(TableCellDescriptor header) =>
                            header.Cell().BorderBottom(1).BorderColor(DocumentTheme.Border).Padding(1.5f)
                                .DefaultTextStyle(style => style.SemiBold().FontSize(DocumentTheme.CaptionSize));

                        table.Header(headerRow =>
                        {
                            HeaderCell(headerRow).Text(DocumentStrings.Get("Doc_Ledger_Order", language));
                            HeaderCell(headerRow).Text(DocumentStrings.Get("Doc_Ledger_Date", language));
                            HeaderCell(headerRow).Text(DocumentStrings.Get("Doc_Ledger_Label", language));
                            HeaderCell(headerRow).Text(DocumentStrings.Get(detailHeaderKey, language));
                            HeaderCell(headerRow).AlignRight().Text(DocumentStrings.Get("Doc_Ledger_Amount", language));
                        });

                        static IContainer BodyCell(TableDescriptor t) =>
                            t.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border)
                                .Padding(1.5f);

                        // Sous-total quotidien ([FR-05.09]), dans le cadre du tableau ;
                        // le groupe de la journée en cours est vidé avant l'entrée d'une
                        // nouvelle date ([FR-08.13]).
                        void DailySubtotal(TableDescriptor table, DateOnly day, long totalCts)
                        {
                            table.Cell().ColumnSpan(4).BorderBottom(0.5f).BorderColor(DocumentTheme.Border).Padding(1.5f)
                                .AlignRight().Text(DocumentStrings.Format(
                                        "Doc_Ledger_DailyTotal", language, DocumentTheme.Ltr(day.ToString("dd'/'MM'/'yyyy", culture))))
                                .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
                            table.Cell().BorderBottom(0.5f).BorderColor(DocumentTheme.Border).Padding(1.5f)
                                .AlignRight().Text(Amount(totalCts)).FontSize(DocumentTheme.CaptionSize).SemiBold();
                        }

                        // default(DateOnly) acts as a "no day yet" marker, so the first entry
                        // opens a group without emitting a subtotal.
                        var currentDay = default(DateOnly);
                        var dayTotal = 0L;
                        foreach (var entry in lines)
                        {
                            // A subtotal is emitted only when the date changes, so lines are
                            // grouped by consecutive dates. Example: entries on days 3, 3 and 5
                            // for 1000, 2500 and 700 centimes. The day-5 entry first flushes a
                            // subtotal of 3500 for day 3, resets the total to 0, then adds 700.
                            if (entry.Date != currentDay && currentDay != default)
                            {
                                DailySubtotal(table, currentDay, dayTotal);
                                dayTotal = 0;
                            }
                            currentDay = entry.Date;
                            dayTotal += entry.AmountCts;

                            // Numéro d'ordre de l'écriture ([FR-08.13]).
                            BodyCell(table).Text(DocumentTheme.Ltr(entry.OrderNumber.ToString(culture))).FontColor(DocumentTheme.TextSecondary);
                            // Quoting '/' keeps the slash separator whatever the culture's own
                            // date separator is.
                            BodyCell(table).Text(DocumentTheme.Ltr(entry.Date.ToString("dd'/'MM'/'yyyy", culture)));
                            BodyCell(table).Text(DocumentTheme.FreeText(entry.Label, language));
                            // The cell is placed before its content is chosen, so the row still
                            // has five cells when an entry has neither a method nor a category. In
                            // that case the cell stays blank.
                            var detail = BodyCell(table);
                            // A payment method takes priority over a category when an entry has
                            // both.
                            if (entry.Method.HasValue)
                            {
                                detail.Text(DocumentStrings.Get(MethodKey(entry.Method.Value), language));
                            }
                            else if (entry.Category is not null)
                            {
                                // Sans mode de paiement : catégorie localisée de l'écriture.
                                detail.Text(DocumentTheme.FreeText(entry.Category.For(language), language));
                            }
                            BodyCell(table).AlignRight().Text(Amount(entry.AmountCts));
                        }
                        // The loop never closes the last day's group, so it is flushed here; in
                        // the example above this prints 700 for day 5.
                        if (currentDay != default)
                        {
                            DailySubtotal(table, currentDay, dayTotal);
                        }

                        // The monthly total comes from totalCts, not from the running daily sums.
                        table.Cell().ColumnSpan(4).Padding(2)
                            .Text(DocumentStrings.Get("Doc_Ledger_MonthlyTotal", language)).FontSize(10).Bold();
                        table.Cell().Padding(2).AlignRight().Text(Amount(totalCts)).FontSize(10).Bold();
                    });
                }

                // Revenues always print before expenses, each with its own title and detail-column
                // heading.
                SectionTable("Doc_Ledger_Revenues", model.RevenueLines, model.RevenueTotalCts, "Doc_Ledger_Method");
                SectionTable("Doc_Ledger_Expenses", model.ExpenseLines, model.ExpenseTotalCts, "Doc_Ledger_Category");

                column.Item().PaddingTop(8).AlignRight().Text(DocumentStrings.Format(
                        "Doc_Ledger_IssuedOn", language, model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            }, showAdvisoryFooter: true);
    }

    /// <summary>
    /// Card, Cheque and BankTransfer map to their own keys. Every other value, including any
    /// undefined enum value, falls back to the cash label.
    /// </summary>
    private static string MethodKey(PaymentMethod method) => method switch
    {
        PaymentMethod.Card => "Doc_PaymentMethod_Card",
        PaymentMethod.Cheque => "Doc_PaymentMethod_Cheque",
        PaymentMethod.BankTransfer => "Doc_PaymentMethod_BankTransfer",
        _ => "Doc_PaymentMethod_Cash",
    };

    /// <summary>Montant formaté à partir des centimes.</summary>
    internal static string Amount(long centimes) => DocumentTheme.Ltr(MoneyFormat.FromCentimes(centimes));
}
