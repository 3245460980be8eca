/*
 * Lays out the A5 payment receipt on the shared DocumentScaffold page: a title that depends on
 * whether the payment is a reversal, the document number or a pending placeholder, the patient
 * name, the amount, a block with method, outstanding balance and payment time, then the patient's
 * barcode and the issue date. Fixed text comes from DocumentStrings in the payload's language, and
 * dates use the culture DocumentTheme picks for that language. Two local functions inside Compose
 * capture that language, so every label line and amount follows one formatting path. MethodKey
 * maps the payment method to a label key.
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
/// The A5 receipt handed back to a patient after a payment — or after a reversal, since
/// cash and a refund happen at the same exit. Its one hard requirement is a barcode read
/// back by the camera gun at the doctor's door: the printer closes the loop between cash
/// taken and the consultation admitted.
/// </summary>
internal static class PaymentTicketDocument
{
    /// <summary>
    /// Builds the whole receipt in one pass. The number, the amount label and the reversal notice
    /// all follow from payload and model, so the caller needs no extra setup.
    /// </summary>
    public static void Compose(
        IDocumentContainer container,
        DocumentPayloadDto payload,
        PaymentTicketDocumentDto model,
        PrintHeaderModel header,
        byte[] logo)
    {
        var language = payload.Language;
        var culture = DocumentTheme.CultureFor(language);
        // An empty number is turned into null here, so the single null check below chooses both
        // the style and the pending label.
        var number = string.IsNullOrEmpty(payload.Number) ? null : payload.Number;

        // Receipts switch off the fiscal line and page numbers that other documents pass to the
        // scaffold.
        DocumentScaffold.ComposePage(container, PageSizes.A5, 10f, header, logo, language,
            payload.IsDuplicate, payload.IsTrial,
            showFiscalLine: false, showPageNumbers: false,
            body: column =>
            {
                column.Spacing(3f, Unit.Millimetre);

                column.Item().PaddingTop(6f, Unit.Millimetre).AlignCenter().Text(
                        DocumentStrings.Get(model.IsReversal
                            ? "Doc_PaymentTicket_ReversalTitle"
                            : "Doc_PaymentTicket_Title", language))
                    .FontSize(12f).FontColor(DocumentTheme.TextSecondary);

                // With a real number, it prints at 16pt in the Latin paragraph style. Without one,
                // the translated pending label prints at 9pt in the body style for the language,
                // so a placeholder never looks like an issued number.
                column.Item().AlignCenter()
                    .DefaultTextStyle(number is null
                        ? DocumentTheme.Body(language)
                        : DocumentTheme.LatinParagraph)
                    .Text(number ?? DocumentStrings.Get("Doc_NumberPending", language))
                    .FontSize(number is null ? 9f : 16f).Bold();

                column.Item().PaddingTop(4f, Unit.Millimetre).AlignCenter()
                    .Text(model.Patient.FullName)
                    .FontSize(10f).SemiBold();

                column.Item().PaddingTop(4f, Unit.Millimetre).AlignCenter().Text(text =>
                {
                    // The label changes for a reversal, while the figure always comes from
                    // AbsoluteAmountCts.
                    text.Span(DocumentStrings.Get(
                        model.IsReversal
                            ? "Doc_PaymentTicket_ReversedAmount"
                            : "Doc_PaymentTicket_Amount", language) + " : ")
                        .FontColor(DocumentTheme.TextSecondary);
                    // Uses the local FormatAmount below, the same path as the outstanding balance.
                    text.Span(FormatAmount(model.AbsoluteAmountCts)).FontSize(12f).Bold();
                });

                column.Item().PaddingTop(2f, Unit.Millimetre).Column(details =>
                {
                    details.Spacing(1f, Unit.Millimetre);

                    var method = DocumentStrings.Get(MethodKey(model.Method), language);
                    Detail(details, "Doc_PaymentTicket_Method", method);

                    Detail(details, "Doc_PaymentTicket_Outstanding",
                        FormatAmount(model.OutstandingBalanceCts));

                    // Date and time are formatted separately with quoted literal separators, so
                    // the culture cannot swap in its own separators, and are then joined with a
                    // space.
                    var dateTime = model.PaidAt.ToString("dd'/'MM'/'yyyy", culture) + " " +
                                   model.PaidAt.ToString("HH':'mm", culture);
                    Detail(details, "Doc_PaymentTicket_DateTime", DocumentTheme.Ltr(dateTime));
                });

                // The notice appears only on reversal tickets, so a plain payment stays one block
                // shorter.
                if (model.IsReversal)
                {
                    column.Item().PaddingTop(3f, Unit.Millimetre).AlignCenter()
                        .Text(DocumentStrings.Get("Doc_PaymentTicket_ReversalNotice", language))
                        .FontSize(DocumentTheme.CaptionSize).SemiBold();
                }

                // The barcode encodes the patient's barcode value, not the document number, so the
                // ticket still scans while the number is pending.
                column.Item().PaddingTop(6f, Unit.Millimetre).AlignCenter()
                    .Element(barcode => BarcodeRenderer.Compose(barcode, model.Patient.Barcode));

                column.Item().PaddingTop(6f, Unit.Millimetre).AlignCenter().Text(
                        DocumentStrings.Format("Doc_IssuedOn", language,
                            model.IssuedOn.ToString("dd'/'MM'/'yyyy", culture)))
                    .FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
            });

        // Ends Compose before the local functions, which are declared after it so they can capture
        // language.
        return;

        // Writes one centred "label : value" line, with the label looked up in the captured
        // language and the value in semi-bold.
        void Detail(ColumnDescriptor details, string labelKey, string value)
        {
            details.Item().AlignCenter().Text(text =>
            {
                text.Span(DocumentStrings.Get(labelKey, language) + " : ")
                    .FontColor(DocumentTheme.TextSecondary);
                text.Span(value).SemiBold();
            });
        }

        // Converts centimes through MoneyFormat.FromCentimes, passes the result through
        // DocumentTheme.Ltr and drops it into the Doc_AmountDa template for the language.
        string FormatAmount(long centimes) =>
            DocumentStrings.Format("Doc_AmountDa", language,
                DocumentTheme.Ltr(SelvoMex.Domain.Clinical.MoneyFormat.FromCentimes(centimes)));
    }

    /// <summary>
    /// The receipt prints the actual method the patient paid with, not always "cash": a card
    /// and a cheque both arrive here, and "payé" on a cheque is the clinic's overselling.
    /// </summary>
    private static string MethodKey(PaymentMethod method) => method switch
    {
        PaymentMethod.Card => "Doc_PaymentMethod_Card",
        PaymentMethod.Cheque => "Doc_PaymentMethod_Cheque",
        PaymentMethod.BankTransfer => "Doc_PaymentMethod_BankTransfer",
        _ => "Doc_PaymentMethod_Cash",
    };
}
