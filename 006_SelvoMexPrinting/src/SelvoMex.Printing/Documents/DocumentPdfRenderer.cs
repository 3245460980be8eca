/*
 * Turns an issued document's payload into PDF bytes with QuestPDF. The cabinet header model is
 * composed once from the payload. Compose then hands the header and the logo bytes to the composer
 * matching whichever content property of the payload is set.
 */
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Printing.Header;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// Rend en PDF la charge utile d'un document émis : l'en-tête du cabinet qu'elle porte, puis le
/// document de son contenu (ordonnance, ticket, certificat, fiche de soins, reçu, relevé, devis,
/// facture, bon de laboratoire, inventaire, état de stock, rapport, livre de recettes, G50,
/// bulletin de paie, CASNOS).
/// </summary>
public static class DocumentPdfRenderer
{
    /// <summary>Octets PDF du document ; sans logo, l'en-tête prend le monogramme du cabinet.</summary>
    /// <exception cref="InvalidOperationException">La charge utile ne porte aucun contenu imprimable.</exception>
    public static byte[] Render(DocumentPayloadDto payload, byte[]? logo)
    {
        // The header is built from payload.Cabinet before the document is created, so every
        // document type receives the same header model.
        ArgumentNullException.ThrowIfNull(payload);
        var header = PrintHeaderComposer.Compose(payload.Cabinet);
        // A null logo becomes an empty array, so composers always receive a non-null byte array.
        var image = logo ?? [];
        return Document.Create(container => Compose(container, payload, header, image)).GeneratePdf();
    }

    private static void Compose(IDocumentContainer container, DocumentPayloadDto payload, PrintHeaderModel header, byte[] logo)
    {
        // Cases are tested in the order written and the first non-null content property wins. A
        // payload carrying both a prescription and an invoice would render as a prescription.
        // Quotes and invoices share BillingDocument through separate entry points.
        switch (payload)
        {
            case { Prescription: { } prescription }:
                PrescriptionDocument.Compose(container, payload, prescription, header, logo);
                break;
            case { AppointmentTicket: { } ticket }:
                AppointmentTicketDocument.Compose(container, payload, ticket, header, logo);
                break;
            case { Certificate: { } certificate }:
                MedicalCertificateDocument.Compose(container, payload, certificate, header, logo);
                break;
            case { CareSheet: { } careSheet }:
                CareSheetDocument.Compose(container, payload, careSheet, header, logo);
                break;
            case { PaymentTicket: { } receipt }:
                PaymentTicketDocument.Compose(container, payload, receipt, header, logo);
                break;
            case { DebtorStatement: { } statement }:
                DebtorStatementDocument.Compose(container, payload, statement, header, logo);
                break;
            case { Quote: { } quote }:
                BillingDocument.ComposeQuote(container, payload, quote, header, logo);
                break;
            case { Invoice: { } invoice }:
                BillingDocument.ComposeInvoice(container, payload, invoice, header, logo);
                break;
            case { WorkOrder: { } workOrder }:
                WorkOrderDocument.Compose(container, payload, workOrder, header, logo);
                break;
            case { StockTakeReport: { } stockTake }:
                StockTakeReportDocument.Compose(container, payload, stockTake, header, logo);
                break;
            case { StockPeriodReport: { } stockPeriod }:
                StockPeriodReportDocument.Compose(container, payload, stockPeriod, header, logo);
                break;
            case { Report: { } report }:
                ReportDocumentPdf.Compose(container, payload, report, header, logo);
                break;
            case { LedgerBook: { } ledger }:
                LedgerBookDocument.Compose(container, payload, ledger, header, logo);
                break;
            case { G50Mirror: { } g50 }:
                G50MirrorDocument.Compose(container, payload, g50, header, logo);
                break;
            case { Payslip: { } payslip }:
                PayslipDocument.Compose(container, payload, payslip, header, logo);
                break;
            case { CasnosSheet: { } casnos }:
                CasnosSheetDocument.Compose(container, payload, casnos, header, logo);
                break;
            default:
                // Reached when every content property is null. The message names the payload's
                // Type.
                throw new InvalidOperationException($"The {payload.Type} payload carries no printable content.");
        }
    }
}
