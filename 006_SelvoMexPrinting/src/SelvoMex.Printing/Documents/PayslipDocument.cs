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
/// One employee's bulletin de paie — the document that actually leaves the clinic, as
/// opposed to the live wizard screen. Gross down to net, with the IRG base kept visible
/// rather than folded into a single deduction, because the base figure is what the
/// employee is assessed on and an employer who hides it is building a problem.
/// </summary>
internal static class PayslipDocument
{
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        PayslipDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);

        DocumentScaffold.ComposePage(container, PageSizes.A5, 10f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial,
            showFiscalLine: true, showPageNumbers: false,
            body: column =>
            {
                column.Spacing(2f, Unit.Millimetre);

                column.Item().AlignCenter().Text(DocumentStrings.Get("Doc_Payslip_Title", language))
                    .FontSize(DocumentTheme.TitleSize).Bold();
                // Day 1 exists in every month, so only Year and Month are validated. DateOnly
                // throws ArgumentOutOfRangeException for a month outside 1–12 or a year outside
                // 1–9999. The month name comes from the document culture.
                column.Item().AlignCenter().Text(
                        new DateOnly(model.Year, model.Month, 1).ToString("MMMM yyyy", culture))
                    .FontSize(10f).FontColor(DocumentTheme.TextSecondary);

                ComposeIdentity(column, model, language);
                ComposeAmounts(column, model, language);

                // Net is the only number the employee physically cashes: set it apart from
                // the rows that lead up to it rather than leave it as just another line.
                column.Item().PaddingTop(3f, Unit.Millimetre).Background(DocumentTheme.SurfaceAlt)
                    .Padding(2f, Unit.Millimetre)
                    .Row(row =>
                    {
                        row.RelativeItem().Text(DocumentStrings.Get("Doc_Payslip_Net", language))
                            .FontSize(10f).Bold();
                        // The net row sits outside the amounts table, so this width is set on its
                        // own and is not tied to the table's 30 mm value column.
                        row.ConstantItem(34f, Unit.Millimetre).AlignRight()
                            .Text(DocumentTheme.Ltr(MoneyFormat.FromCentimes(model.NetPayCts)))
                            .FontSize(10f).Bold();
                    });

                // The employer's CNAS share is shown only as a caption under the net. It plays no
                // part in the gross-to-net rows above.
                column.Item().PaddingTop(2f, Unit.Millimetre)
                    .Text(DocumentStrings.Format("Doc_Payslip_EmployerShare", language,
                        DocumentTheme.Ltr(MoneyFormat.FromCentimes(model.CnasEmployerCts))))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

                column.Item().PaddingTop(4f, Unit.Millimetre).AlignRight().Text(
                        DocumentStrings.Format("Doc_Payslip_IssuedOn", language,
                            model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            }, true);
    }

    /// <summary>
    /// The employee's own identification block, placed where the recipient block of an
    /// invoice would go — they are the recipient here, even though the document is issued
    /// by the employer.
    /// </summary>
    private static void ComposeIdentity(
        ColumnDescriptor column,
        PayslipDocumentDto model,
        Language language)
    {
        column.Item().PaddingTop(3f, Unit.Millimetre)
            .Text(DocumentTheme.FreeText(model.EmployeeName, language)).FontSize(10f).SemiBold();

        column.Item().Text(DocumentTheme.FreeText(model.Position, language))
            .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);

        // A blank or whitespace-only number is treated as absent, and the whole line is dropped
        // rather than printed with an empty value.
        if (!string.IsNullOrWhiteSpace(model.SocialSecurityNumber))
        {
            column.Item().Text(DocumentStrings.Format("Doc_Payslip_Cnas", language,
                    DocumentTheme.Ltr(model.SocialSecurityNumber)))
                .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
        }
    }

    /// <summary>
    /// Gross decomposes into a post salary and purely optional allowances rather than one
    /// lump sum: the post salary is what the grid classifies the post at, allowances are
    /// whatever the employer chose to add, and mixing them would let a rate change on the
    /// post masquerade as a benefit.
    /// </summary>
    private static void ComposeAmounts(
        ColumnDescriptor column,
        PayslipDocumentDto model,
        Language language)
    {
        column.Item().PaddingTop(3f, Unit.Millimetre).Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.RelativeColumn();
                // The label column takes whatever width remains, while every amount lines up in a
                // fixed 30 mm column.
                columns.ConstantColumn(30f, Unit.Millimetre);
            });

            Line(table, "Doc_Payslip_PostSalary", model.PostSalaryCts, language);

            // A zero-value line costs nothing to omit, but printing one would suggest a
            // component exists that the employer simply chose not to pay.
            if (model.AllowancesCts != 0) Line(table, "Doc_Payslip_Allowances", model.AllowancesCts, language);

            Line(table, "Doc_Payslip_Gross", model.GrossCts, language, emphasise: true);
            // Deductions are negated here so they print with a minus sign, while gross and the IRG
            // base stay positive. For example, 450000 centimes withheld is passed as -450000.
            Line(table, "Doc_Payslip_CnasEmployee", -model.CnasEmployeeCts, language);

            // The base is printed even though it is not itself a deduction: it is the figure
            // the employee is assessed on, and printing the withheld amount without the base
            // would hide how it was derived.
            Line(table, "Doc_Payslip_IrgBase", model.IrgBaseCts, language);
            Line(table, "Doc_Payslip_Irg", -model.IrgWithheldCts, language);
        });
    }

    /// <summary>
    /// Each call adds exactly two cells, matching the two columns. The table fills row by row, so
    /// the call order is the printed row order, and an odd cell count would shift every later row.
    /// </summary>
    private static void Line(
        TableDescriptor table,
        string labelKey,
        long amountCts,
        Language language,
        bool emphasise = false)
    {
        // Both cells are kept so emphasis can be applied to the label and the value together once
        // they exist.
        var label = Cell(table).Text(DocumentStrings.Get(labelKey, language));
        var value = Cell(table).AlignRight().Text(DocumentTheme.Ltr(MoneyFormat.FromCentimes(amountCts)));

        if (emphasise)
        {
            label.SemiBold();
            value.SemiBold();
        }
    }

    /// <summary>
    /// Every cell draws its own bottom border, which is what separates the rows; there is no
    /// table-level rule.
    /// </summary>
    private static IContainer Cell(TableDescriptor table) =>
        table.Cell()
            .BorderBottom(0.5f).BorderColor(DocumentTheme.Border)
            .PaddingVertical(1f, Unit.Millimetre)
            .DefaultTextStyle(style => style.FontSize(DocumentTheme.BodySize));
}
