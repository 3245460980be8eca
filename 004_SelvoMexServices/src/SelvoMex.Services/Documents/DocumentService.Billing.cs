using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Billing;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Sequencing;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

// Partial of `DocumentService` — the financial slice of the documents engine. The DEVIS
// (`BuildQuoteAsync`) and FACTURE (`BuildInvoiceAsync`) are read from their own tables and rendered
// with `BillingService.QuoteStatement` / `InvoiceStatement`; the BON DE TRAVAIL (`BuildWorkOrderAsync`)
// reflects the laboratory without the amount by default. The branch also owns the number resolution
// (`ResolveNumberAsync`), the `DocumentEntry.SourceEntityType` mapping (`SourceEntityTypeOf`), the
// bound-to-a-source test (`IsBoundToSource`) and the monetary mapper (`ToBillingLine`).

public sealed partial class DocumentService
{
    /// <summary>
    /// Builds a DEVIS (optionally a specific revision via <paramref name="documentId"/>), with its
    /// treatment plan, its lines and the validity mention; stamps "Duplicate" for a re-print.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildQuoteAsync(int quoteId, Language language, int? documentId, bool isDuplicate, CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        var quote = await _db.Quotes
            .AsNoTracking()
            .Include(q => q.Patient)
            .Include(q => q.TreatmentPlan)
            .Include(q => q.Lines.OrderBy(l => l.Id))
                .ThenInclude(l => l.DentalAct)
            .FirstOrDefaultAsync(q => q.Id == quoteId, cancellationToken);

        if (quote is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound);
        }

        var totalCts = ReceivableLedger.ToCts(quote.TotalAmount);
        var payload = new QuoteDocumentDto(
            quote.Id,
            quote.Number,
            quote.Version,
            quote.IssuedDate,
            BuildPatientCore(quote.Patient, quote.IssuedDate),
            quote.TreatmentPlan?.Label,
            [.. quote.Lines.Select(l => ToBillingLine(l.Label, l.DentalAct, l.ToothNumber, l.Quantity, l.UnitPrice, l.LineTotal))],
            totalCts,
            BillingService.QuoteStatement(totalCts),
            30);

        return Ok(new DocumentPayloadDto(DocumentType.Quote, language, quote.Number, isDuplicate, documentId, cabinet, Prescription: null, AppointmentTicket: null, Certificate: null, CareSheet: null, PaymentTicket: null, DebtorStatement: null, Quote: payload));
    }

    /// <summary>
    /// Builds a FACTURE, with its lines and the payment statement; stamps "Duplicate" for a re-print.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildInvoiceAsync(int invoiceId, Language language, int? documentId, bool isDuplicate, CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        var invoice = await _db.Invoices
            .AsNoTracking()
            .Include(i => i.Patient)
            .Include(i => i.Lines.OrderBy(l => l.Id))
                .ThenInclude(l => l.DentalAct)
            .FirstOrDefaultAsync(i => i.Id == invoiceId, cancellationToken);

        if (invoice is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound);
        }

        var totalCts = ReceivableLedger.ToCts(invoice.TotalAmount);
        var payload = new InvoiceDocumentDto(
            invoice.Id,
            invoice.Number,
            invoice.IssuedDate,
            BuildPatientCore(invoice.Patient, invoice.IssuedDate),
            [.. invoice.Lines.Select(l => ToBillingLine(l.Label, l.DentalAct, l.ToothNumber, l.Quantity, l.UnitPrice, l.LineTotal))],
            totalCts,
            BillingService.InvoiceStatement(totalCts),
            invoice.Notes);

        return Ok(new DocumentPayloadDto(DocumentType.Invoice, language, invoice.Number, isDuplicate, documentId, cabinet, Prescription: null, AppointmentTicket: null, Certificate: null, CareSheet: null, PaymentTicket: null, DebtorStatement: null, Quote: null, Invoice: payload));
    }

    /// <summary>
    /// Builds the BON DE TRAVAIL "labo": the amount is carried but not shown by default.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildWorkOrderAsync(int workOrderId, Language language, int? documentId, bool isDuplicate, CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        var workOrder = await _db.WorkOrders
            .IgnoreQueryFilters() // §4.3: BON DE TRAVAIL verbatim — un bon d'un patient archivé se réimprime (Doc §3.6).
            .AsNoTracking()
            .Include(w => w.Patient)
            .Include(w => w.Laboratory)
            .FirstOrDefaultAsync(w => w.Id == workOrderId, cancellationToken);

        if (workOrder is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound);
        }

        var payload = new WorkOrderDocumentDto(
            workOrder.Id,
            workOrder.Number,
            this.BuildPatient(workOrder.Patient),
            workOrder.Laboratory.Name,
            workOrder.Laboratory.Phone,
            workOrder.Laboratory.Address,
            workOrder.WorkType,
            workOrder.Material,
            workOrder.Shade,
            workOrder.TeethFdi,
            workOrder.Notes,
            workOrder.ImpressionDate,
            workOrder.SentAt,
            workOrder.PromisedDate,
            // The labo work charged to the patient when the cost was entered; null when not.
            ExpenseLedger.ToCts(workOrder.Cost),
            false,
            _clock.Today);

        return Ok(new DocumentPayloadDto(DocumentType.WorkOrder, language, workOrder.Number, isDuplicate, documentId, cabinet, Prescription: null, AppointmentTicket: null, Certificate: null, CareSheet: null, PaymentTicket: null, DebtorStatement: null, Quote: null, Invoice: null, WorkOrder: payload));
    }

    /// <summary>
    /// A priced line; its Arabic label is taken from the dental act it carries, falling back to the label.
    /// </summary>
    private static BillingLineDto ToBillingLine(string label, DentalAct? act, int? toothNumber, double quantity, decimal unitPrice, decimal lineTotal)
        => new(new LocalizedLabel(label, act?.LabelAr ?? label), toothNumber, quantity, ReceivableLedger.ToCts(unitPrice), ReceivableLedger.ToCts(lineTotal));

    /// <summary>
    /// Loads the open schedule's installments for the statement, the cashed ones being those carrying a
    /// <see cref="Payment.InstallmentId"/>.
    /// </summary>
    private async Task<IReadOnlyList<DebtorStatementInstallmentDto>> LoadStatementInstallmentsAsync(
        int receivableId, CancellationToken cancellationToken)
    {
        var schedule = await _db.PaymentSchedules
            .AsNoTracking()
            .Include(s => s.Installments)
            .FirstOrDefaultAsync(s => s.ReceivableId == receivableId && !s.IsClosed, cancellationToken);

        if (schedule is null)
        {
            return [];
        }

        var installmentIds = schedule.Installments.Select(i => i.Id).ToList();
        var paid = (await _db.Payments
            .AsNoTracking()
            .Where(p => p.InstallmentId != null && installmentIds.Contains(p.InstallmentId.Value))
            .Select(p => p.InstallmentId!.Value)
            .ToListAsync(cancellationToken)).ToHashSet();

        var today = _clock.Today;
        return [.. schedule.Installments
            .OrderBy(i => i.DueDate).ThenBy(i => i.Id)
            .Select(i => new DebtorStatementInstallmentDto(i.DueDate, ReceivableLedger.ToCts(i.Amount), StateOf(i.DueDate, paid.Contains(i.Id), today)))];
    }

    /// <summary>An installment's state: paid, overdue when past due, otherwise upcoming.</summary>
    private static InstallmentState StateOf(DateOnly dueDate, bool isPaid, DateOnly today)
        => isPaid ? InstallmentState.Paid : dueDate < today ? InstallmentState.Overdue : InstallmentState.Upcoming;

    /// <summary>
    /// Resolves a document's number: read from its source for the numbered entities, allocated from a
    /// per-year sequence for tickets and certificates, otherwise null.
    /// </summary>
    private async Task<string?> ResolveNumberAsync(DocumentType type, int sourceId, CancellationToken cancellationToken)
        => type switch
        {
            DocumentType.Prescription => await _db.Prescriptions.AsNoTracking().Where(p => p.Id == sourceId).Select(p => p.Number).FirstOrDefaultAsync(cancellationToken),
            DocumentType.Quote => await _db.Quotes.AsNoTracking().Where(q => q.Id == sourceId).Select(q => q.Number).FirstOrDefaultAsync(cancellationToken),
            DocumentType.Invoice => await _db.Invoices.AsNoTracking().Where(i => i.Id == sourceId).Select(i => i.Number).FirstOrDefaultAsync(cancellationToken),
            DocumentType.WorkOrder => await _db.WorkOrders.AsNoTracking().Where(w => w.Id == sourceId).Select(w => w.Number).FirstOrDefaultAsync(cancellationToken),
            // Per-year sequences, allocated against the current year.
            DocumentType.AppointmentTicket => await this.AllocateNumberAsync(AppointmentTicketSequenceCode, _clock.Today.Year, cancellationToken),
            DocumentType.MedicalCertificate => await this.AllocateNumberAsync(CertificateSequenceCode, _clock.Today.Year, cancellationToken),
            DocumentType.PaymentTicket => await this.AllocateNumberAsync(PaymentTicketSequenceCode, _clock.Today.Year, cancellationToken),
            _ => null,
        };

    /// <summary>Allocates the next number of the per-year counter <paramref name="code"/> through <see cref="SequenceAllocator.AllocateAsync"/>.</summary>
    private Task<string> AllocateNumberAsync(string code, int year, CancellationToken cancellationToken)
        => SequenceAllocator.AllocateAsync(_db, code, year, cancellationToken);

    /// <summary>Whether a document is bound to a source: ORDONNANCE / DEVIS / FACTURE / BON DE TRAVAIL, and BULLETIN / CERTIFICAT / TICKET DE CAISSE.</summary>
    private static bool IsBoundToSource(DocumentType type)
        => type is DocumentType.Prescription or DocumentType.MedicalCertificate or DocumentType.AppointmentTicket
            or DocumentType.PaymentTicket or DocumentType.Quote or DocumentType.Invoice or DocumentType.WorkOrder;

    /// <summary>Each type's <see cref="DocumentEntry.SourceEntityType"/>.</summary>
    private static string SourceEntityTypeOf(DocumentType type) => type switch
    {
        DocumentType.Prescription => nameof(Prescription),
        DocumentType.AppointmentTicket => nameof(Appointment),
        DocumentType.MedicalCertificate => nameof(Consultation),
        DocumentType.CareSheet => nameof(Patient),
        DocumentType.PaymentTicket => nameof(Payment),
        DocumentType.DebtorStatement => nameof(Patient),
        DocumentType.Quote => nameof(Quote),
        DocumentType.Invoice => nameof(Invoice),
        DocumentType.WorkOrder => nameof(WorkOrder),
        DocumentType.StockTakeReport => nameof(StockTake),
        _ => type.ToString(), // Other types carry their enum name.
    };
}
