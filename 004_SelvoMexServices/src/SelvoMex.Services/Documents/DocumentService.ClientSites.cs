using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Clients;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Inventory;
using SelvoMex.Domain.Contracts.Quotes;
using SelvoMex.Domain.Contracts.Consultations;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Consultations;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Reports;
using SelvoMex.Services.Reports.Accounting;
using SelvoMex.Services.Reports.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

/// <summary>EF Core implementation of <see cref="IDocumentService"/>. A wrapper around the
/// canonical print path: it resolves the right query (prescription / appointment ticket /
/// medical certificate / care sheet), then delegates to the locked
/// <see cref="DocumentPayloadMapper.PrescriptionFromSnapshot"/> /
/// <see cref="DocumentPayloadMapper.PrescriptionFromDraft"/> and
/// <see cref="DocumentPayloadMapper.AppointmentTicketFromQuery"/> /
/// <see cref="DocumentPayloadMapper.MedicalCertificateFromQuery"/> /
/// <see cref="DocumentPayloadMapper.CareSheetFromQuery"/>. It does not change those sources — the
/// canonical assembly runs in exactly one place (the mapper) for every consumer.</summary>
public sealed partial class DocumentService : IDocumentService
{
    private readonly SelvoMexDbContext _db;
    private readonly ConsultationPrintQueryService _print;
    private readonly DocumentService.Custom _custom;
    private readonly MedicalCertificateService _medicalCertificates;
    private readonly PaymentPrintQueryService _paymentPrint;
    private readonly DebtorStatementService _debtorStatements;
    private readonly QuoteDocument _quoteDocument;
    private readonly InventoryDocumentService _inventory;
    private readonly ReportDocumentService _report;
    private readonly AccountingPrintService _accounting;
    private readonly EmployerDuesService _employerDues;
    private readonly IClock _clock;

    /// <summary>The application's single composition root wires this through the DI container.
    /// Tests can wire it directly with an in-memory or PostgreSQL <see cref="SelvoMexDbContext"/>
    /// and a stub <see cref="ConsultationPrintQueryService"/>; <see cref="QuoteDocument"/>,
    /// <see cref="InventoryDocumentDataService"/>, <see cref="ReportQueryService"/> and
    /// <see cref="AccountingReportService"/>/<see cref="AccountingPrintService"/> are constructed
    /// from the same DbContext.</summary>
    public DocumentService(SelvoMexDbContext db, ConsultationPrintQueryService print, IClock clock)
    {
        // Only the context, the print query service and the clock are injected. Every other helper
        // is built below from this same DbContext instance. Since a DbContext does not support
        // concurrent operations, calls through this service must be awaited one at a time.
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _print = print ?? throw new ArgumentNullException(nameof(print));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _custom = new DocumentService.Custom(new CustomDocumentService(db));
        _medicalCertificates = new MedicalCertificateService(db, clock);
        _paymentPrint = new PaymentPrintQueryService(db);
        _debtorStatements = new DebtorStatementService(db, clock);
        _quoteDocument = new QuoteDocument(db);
        _inventory = new InventoryDocumentService(db);
        _report = new ReportDocumentService(db);
        _accounting = new AccountingPrintService(db);
        _employerDues = new EmployerDuesService(db);
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildAsync(
        DocumentPreviewRequest request,
        DocumentActionContext? context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Fiscal documents are admin-only (architecture invariant — AMENDEMENT §2/§4): the
        // payslip export must never reach a receptionist, even if a future screen tried.
        if (IsFiscalType(request.Type)
            && context is not { Role: UserRole.Admin })
        {
            // The property pattern treats a null context the same as a non-admin role, so an
            // anonymous call to a fiscal type is Forbidden too.
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.Forbidden, null, null, null);
        }

        // The role check is done here, so the context is not forwarded. This entry point always
        // prints an original (isDuplicate false) with no document id.
        return await BuildAsync(
            request.Type, request.SourceId, request.Language, request.Parameters,
            null, null, false, cancellationToken);
    }

    /// <summary>
    /// Only payslips in the Computed status match the filter. A draft or an unknown id gives
    /// NotFound, not a payslip with zero amounts.
    /// </summary>
    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPayslipAsync(
        int payslipId,
        Language language = Language.Fr,
        bool isDuplicate = false,
        int? documentId = null,
        CabinetIdentityDto? cabinet = null,
        CancellationToken cancellationToken = default)
    {
        // Only computed payslips are printable — a draft has no amounts to export (UI_UX_SPEC
        // §7.12: No → [Imprimer] / [Exporter PDF]).
        var payslip = await _db.Payslips
            .AsNoTracking()
            .Where(p => p.Id == payslipId && p.Status == PayslipStatus.Computed)
            .Select(p => new
            {
                p.Year, p.Month,
                p.GrossSalary, p.CnasBase, p.CnasEmployee, p.CnasEmployer,
                p.IrgBase, p.IrgWithheld, p.NetPay,
                p.Employee.LastName, p.Employee.FirstName,
                p.Employee.Position, p.Employee.SocialSecurityNumber,
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (payslip is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        // The non-taxable share is gross minus the CNAS base, both in cents. Example: gross
        // 5,000,000 cts and base 4,500,000 cts give 500,000 cts. The subtraction is not clamped,
        // so a base above gross gives a negative value.
        long cnasBaseCts = ExpenseLedger.ToCts(payslip.CnasBase);
        long grossCts = ExpenseLedger.ToCts(payslip.GrossSalary);

        // Trim drops the separating space when one name part is empty. A null part interpolates as
        // an empty string, so a missing first name still gives a clean last name.
        var dto = new PayslipDocumentDto(
            EmployeeName: $"{payslip.LastName} {payslip.FirstName}".Trim(),
            Position: payslip.Position,
            SocialSecurityNumber: payslip.SocialSecurityNumber,
            Year: payslip.Year,
            Month: payslip.Month,
            GrossSalaryCts: grossCts,
            CnasBaseCts: cnasBaseCts,
            NonTaxableCts: grossCts - cnasBaseCts,
            CnasEmployeeCts: ExpenseLedger.ToCts(payslip.CnasEmployee),
            CnasEmployerCts: ExpenseLedger.ToCts(payslip.CnasEmployer),
            IrgBaseCts: ExpenseLedger.ToCts(payslip.IrgBase),
            IrgWithheldCts: ExpenseLedger.ToCts(payslip.IrgWithheld),
            NetPayCts: ExpenseLedger.ToCts(payslip.NetPay),
            _clock.Today);

        return Ok(new DocumentPayloadDto(
            DocumentType.Payslip, language,
            isDuplicate: isDuplicate, documentId: documentId, cabinet: cabinet,
            Payslip: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPrescriptionAsync(
        int consultationPrescriptionId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        PrescriptionDocumentDto? dto = await _print.GetPrescriptionPrintDataAsync(
            consultationPrescriptionId, language, cancellationToken);
        if (dto == null)
        {
            // The query service returns the "cannot print" case as null (no matching queried
            // row of approved content). That is NotFound for a single-document call.
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        return Ok(new DocumentPayloadDto(
            DocumentType.Prescription, language, Prescription: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPrescriptionFromDraftAsync(
        int consultationId,
        IReadOnlyList<PrescriptionDocumentItemDto> items,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);

        ConsultationDocumentDataDto data = await _print.GetConsultationPrintDataAsync(
            consultationId, cancellationToken);

        // Unlike the saved-prescription path, a blank doctor name is not reported as NotFound. It
        // throws, because the draft cannot be printed without a signer.
        string doctorName = RenderData.FormatCommercialName(data.Doctor)
            ?? throw new InvalidOperationException(
                $"Le médecin de la consultation {consultationId} a un nom commercial vide.");

        PrescriptionDocumentDto dto = DocumentPayloadMapper.PrescriptionFromDraft(
            clinic: DocumentPayloadMapper.FromClinicIdentity(data.Clinic, data.CabinetIdentity),
            doctorName: doctorName,
            visitDate: data.Header.ConsultedOn,
            items: items,
            language: language);

        return Ok(new DocumentPayloadDto(
            DocumentType.Prescription, language, Prescription: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildAppointmentTicketAsync(
        int appointmentId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        // The freshly-created appointment's own timezone — falls back to CLINIC_TIMEZONE only
        // when an empty-site edge puts Site.Timezone out of the IANA list
        // (FR-011/BR-012).
        string timeZone = await _db.Appointments
            .AsNoTracking()
            .Where(x => x.Id == appointmentId)
            .Select(x => x.Site.Timezone ?? SelvoMex.Domain.Entities.Site.DefaultTimezone)
            .FirstOrDefaultAsync(cancellationToken);

        if (string.IsNullOrWhiteSpace(timeZone))
        {
            // The appointment row itself doesn't exist — that is the "no current source" path
            // the doc deliberately keeps visible (no silent success at Site.Id = 1).
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        // Query the freshly-created appointment and print EXACTLY the canonical appointment
        // shape (UI_UX_SPEC §5.15): folder number, start/end time, patient + doctor display
        // names. Consultation type is intentionally NOT shown — that is the NEXT consultation's
        // planned type, not this ticket's (a doctor + consultation-type
        // payload is rejected; the canonical shape is appointment-only).
        AppointmentTicketQuery? query = await _db.Appointments
            .AsNoTracking()
            .Where(x => x.Id == appointmentId)
            .Select(x => new AppointmentTicketQuery(
                x.FolderNumber,
                x.Client == null ? null : (ClientDisplayNameDto)x.Client,
                x.Doctor == null ? null : (DoctorDisplayNameDto)x.Doctor,
                x.StartUtc,
                x.EndUtc,
                (Language)(int)(x.Doctor == null ? Language.Fr : x.Doctor.CommunicationLanguage)))
            .FirstOrDefaultAsync(cancellationToken);

        if (query is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        // Language choice IS consumed by this ticket. The chosen language travels into the
        // mapper as-is so the LETTERHEAD/RODO footer follow the operator's pick — not the
        // clinic/doctor default DB column (UI_UX_SPEC §5.15). When the caller does not pass an
        // explicit language the FR default applies, preserving the FR acceptance
        // contract.
        Language printLanguage = language;
        AppointmentTicketDocumentDto dto = DocumentPayloadMapper.AppointmentTicketFromQuery(
            query, timeZone, printLanguage);

        return Ok(new DocumentPayloadDto(
            DocumentType.AppointmentTicket, printLanguage, AppointmentTicket: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildMedicalCertificateAsync(
        int medicalCertificateId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        MedicalCertificateQuery? query = await _db.MedicalCertificates
            .AsNoTracking()
            .Where(x => x.Id == medicalCertificateId)
            .Select(x => new MedicalCertificateQuery(x.Client, x.Doctor, x.IssuedOn, x.PeriodStart, x.PeriodEnd))
            .FirstOrDefaultAsync(cancellationToken);

        if (query is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        // The chosen language travels as-is into the mapper, like the ticket above: a medical
        // certificate printed in French/Arabic/English follows the operator's pick (and the
        // P-011 rejection still applies to any language not in the clinic capabilities).
        MedicalCertificateDocumentDto dto = DocumentPayloadMapper.MedicalCertificateFromQuery(query, language);

        return Ok(new DocumentPayloadDto(
            DocumentType.MedicalCertificate, language, MedicalCertificate: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCareSheetAsync(
        int consultationSoinId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        // Each combo child row carries the parent's OrderIndex next to its own. That lets the
        // mapper place children under the right parent line without another query.
        CareSheetQuery? query = await _db.ConsultationSoins
            .AsNoTracking()
            .Where(x => x.Id == consultationSoinId)
            .Select(x => new CareSheetQuery(
                x.Consultation.Client,
                x.Consultation.Doctor,
                x.Soin,
                x.Therapist,
                x.Consultation.ConsultedOn,
                x.IsCustom,
                x.CustomName,
                x.IsCombo,
                x.SnapshotSoinName,
                x.SnapshotSoinNameFr,
                x.SnapshotSoinNameAr,
                x.SnapshotSoinNameEn,
                x.CustomNameFr,
                x.CustomNameAr,
                x.CustomNameEn,
                x.TherapistFullNameAr,
                x.TherapistFullNameFr,
                x.TherapistFullNameEn,
                x.ComboSoins.Select(child => new ComboChildQuery(
                        x.OrderIndex,
                        child.OrderIndex,
                        child.SnapshotSoinName,
                        child.SnapshotSoinNameFr,
                        child.SnapshotSoinNameAr,
                        child.SnapshotSoinNameEn))
                    .ToArray()))
            .FirstOrDefaultAsync(cancellationToken);

        if (query is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        CareSheetDocumentDto dto = DocumentPayloadMapper.CareSheetFromQuery(query, language);

        return Ok(new DocumentPayloadDto(
            DocumentType.CareSheet, language, CareSheet: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPaymentTicketAsync(
        int paymentOperationId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        PaymentTicketQuery? query = await _paymentPrint.FindPaymentTicketQueryAsync(
            paymentOperationId, cancellationToken);
        if (query is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        PaymentTicketDocumentDto dto = DocumentPayloadMapper.PaymentTicketFromQuery(query, language);
        return Ok(new DocumentPayloadDto(
            DocumentType.PaymentTicket, language, PaymentTicket: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildDebtorStatementAsync(
        int clientId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        // Existence is checked apart from the statement build. That way an unknown client is
        // NotFound, while a known client with zero balance still gets a Ready statement.
        bool exists = await _db.Clients.AsNoTracking()
            .AnyAsync(x => x.Id == clientId, cancellationToken);
        if (!exists)
        {
            // No saved client → NotFound (UI_UX_SPEC §5.11: the print source points to the
            // visit). A saved client with zero solde → Ready with the reassuring block.
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        DebtorStatementDocumentDto dto = await _debtorStatements.BuildAsync(
            clientId, language, cancellationToken);
        return Ok(new DocumentPayloadDto(
            DocumentType.DebtorStatement, language, DebtorStatement: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildQuoteAsync(
        int quoteId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        Domain.Contracts.Documents.QuoteDocumentDto? dto =
            await _quoteDocument.BuildAsync(quoteId, language, cancellationToken);
        return dto is null
            ? new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null)
            : Ok(new DocumentPayloadDto(DocumentType.Quote, language, Quote: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildInvoiceAsync(
        int invoiceId,
        Language language = Language.Fr,
        bool isDuplicate = false,
        int? documentId = null,
        CancellationToken cancellationToken = default)
    {
        // Only the folder number, consultation id and invoice date are read from the invoice row.
        // The folder number printed is the one recorded on the invoice, not one re-read from the
        // consultation.
        SelvoMex.Domain.Contracts.Invoices.InvoiceFacts? invoice =
            await _db.Invoices.AsNoTracking()
                .Where(x => x.Id == invoiceId)
                .Select(x => new SelvoMex.Domain.Contracts.Invoices.InvoiceFacts(
                    x.FolderNumber, x.ConsultationId, x.InvoicedOn))
                .FirstOrDefaultAsync(cancellationToken);
        if (invoice is null)
        {
            // Invoiced folder gone (data drift or a stale id) → NotFound.
            return new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null);
        }

        ConsultationDocumentDataDto data = await _print.GetConsultationPrintDataAsync(
            invoice.ConsultationId, cancellationToken);
        // The caserne is looked up for the consultation's doctor under the Consultation fiscal
        // kind, and it may be null.
        string? caserne = await _quoteDocument.CaserneAsync(
            data.Doctor.Id, FiscalKinds.Consultation, language, cancellationToken);

        // The QR payload has the form INVOICE:{invoiceId}:{consultationId}, for example
        // INVOICE:42:17. Anything that scans these codes depends on this exact format.
        InvoiceDocumentDto dto = DocumentPayloadMapper.FromInvoice(
            data,
            oldFolderNumber: invoice.FolderNumber,
            invoicedOn: invoice.InvoicedOn,
            documentQr: $"INVOICE:{invoiceId}:{data.Header.ConsultationId}",
            language: language,
            caserne: caserne);

        // The invoice always takes the stored cabinet identity from the custom document service,
        // never one passed by the caller.
        return Ok(new DocumentPayloadDto(
            DocumentType.Invoice, language,
            isDuplicate: isDuplicate, documentId: documentId, cabinet: _custom.Find(),
            Invoice: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildWorkOrderAsync(
        int workOrderId,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        // The site timezone renders the header dates as the clinic's wall clock (EH-019).
        int? siteId = await _db.WorkOrders.AsNoTracking()
            .Where(x => x.Id == workOrderId)
            .Select(x => (int?)x.Site!.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // A work order with no site, or a site id that no longer resolves, falls back to the
        // default timezone.
        Site? site = siteId is null ? null : await _db.Sites.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == siteId, cancellationToken);
        // The work order itself is only checked by the inventory service below, so an unknown id
        // still reaches that call.
        string timeZone = site?.TimeZone ?? Site.DefaultTimeZone;

        WorkOrderDocumentDto? dto = await _inventory.WorkOrderAsync(
            workOrderId, language, timeZone, cancellationToken);
        return dto is null
            ? new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null)
            : Ok(new DocumentPayloadDto(DocumentType.WorkOrder, language, WorkOrder: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockTakeAsync(
        int stockTakeId,
        Language language = Language.Fr,
        bool isDuplicate = false,
        int? documentId = null,
        CabinetIdentityDto? cabinet = null,
        CancellationToken cancellationToken = default)
    {
        StockTakeReportDocumentDto? dto = await _inventory.StockTakeAsync(
            stockTakeId, language, cancellationToken);
        return dto is null
            ? new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null)
            : Ok(new DocumentPayloadDto(
                DocumentType.StockTakeReport, language,
                isDuplicate: isDuplicate, documentId: documentId, cabinet: cabinet,
                StockTakeReport: dto));
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockPeriodReportAsync(
        StockPeriodReportDocumentDto report,
        int? siteId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        // No site id, or an unknown one, renders with the default timezone.
        string timeZone = Site.DefaultTimeZone;
        if (siteId is not null)
        {
            Site? site = await _db.Sites.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == siteId, cancellationToken);
            timeZone = site?.TimeZone ?? Site.DefaultTimeZone;
        }

        StockPeriodReportDocumentDto? dto = await _inventory.StockPeriodReportAsync(
            report, timeZone, cancellationToken);
        // The payload language comes from the returned report, not from a method parameter.
        return dto is null
            ? new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null)
            : Ok(new DocumentPayloadDto(
                DocumentType.StockPeriodReport, dto.Language, StockPeriodReport: dto));
    }

    // ─── Reports (see 15-UI-UX-SPEC.md §8) ──────────────────────────────────────

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildReportAsync(
        ReportQueryDto query,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        ReportDocumentDto? dto = await _report.BuildAsync(query, language, cancellationToken);
        return dto is null
            ? new DocumentOperationResult<DocumentPayloadDto>(
                DocumentOperationStatus.NotFound, null, null, null)
            : Ok(new DocumentPayloadDto(DocumentType.Report, language, Report: dto));
    }

    // ─── Accounting print (see 16-UI-UX-SPEC-ACTUALIZED.md §B, R-16-D) ───────────────

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildLedgerBookAsync(
        LedgerBookQueryDto query,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        LedgerBookDocumentDto dto = await _accounting.LedgerBookAsync(
            query, language, cancellationToken);
        // An existing-but-empty period is still a renderable document: its "Aucune écriture
        // pour cette période." mark IS the reassurance (mirrors a debtors statement with no
        // balances — Status stays Ready). The totals trailer stays explicit zeros.
        return new DocumentOperationResult<DocumentPayloadDto>(
            DocumentOperationStatus.Ready,
            new DocumentPayloadDto(DocumentType.LedgerBook, language, LedgerBook: dto),
            null, null);
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildG50MirrorAsync(
        int year,
        int quarter,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        G50MirrorDocumentDto dto = await _accounting.G50MirrorAsync(
            year, quarter, language, cancellationToken);
        // EVERY G50 field is genuinely derivable from G1–G9 (security-review D6) — there is
        // nothing to "omit honestly" as the story draft assumed, so the document always ships
        // the full 15-section shape as Ready. The "Not printable" branch never fires for G50.
        return new DocumentOperationResult<DocumentPayloadDto>(
            DocumentOperationStatus.Ready,
            new DocumentPayloadDto(DocumentType.G50Mirror, language, G50Mirror: dto),
            null, null);
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCasnosSheetAsync(
        int year,
        int quarter,
        bool intermediate = true,
        string? employerName = null,
        CabinetIdentityDto? cabinet = null,
        Language language = Language.Fr,
        CancellationToken cancellationToken = default)
    {
        // The CNAS employer solde (IDOM 049) is the chiro's one real liability — computed from
        // the mirror print's own salary base + the file's CAHB direct amounts, no hand input.
        long dues = await _employerDues.ComputeCtsAsync(year, quarter, cancellationToken);
        CasnosSheetDocumentDto dto = await _accounting.CasnosSheetAsync(
            year, quarter, intermediate, employerName, cabinet, dues, language, cancellationToken);
        // Every Algerian CASNOS state is printable: «travailleur indépendant / l'été» covers a
        // zero-worker quarter (no CAHB = not insured yet) exactly like a fully insured one, and
        // the employer solde IS real once the dues are filed (38877 cts is no tolerance case).
        return new DocumentOperationResult<DocumentPayloadDto>(
            DocumentOperationStatus.Ready,
            new DocumentPayloadDto(DocumentType.CasnosSheet, language, CasnosSheet: dto),
            null, null);
    }

    /// <summary>
    /// This is the single Ready constructor for the typed builders, with no error fields set.
    /// </summary>
    private static DocumentOperationResult<DocumentPayloadDto> Ok(DocumentPayloadDto payload)
    {
        return new(DocumentOperationStatus.Ready, payload, null, null);
    }

    private Task<DocumentOperationResult<DocumentPayloadDto>> BuildAsync(
        DocumentType type,
        int sourceId,
        Language language,
        DocumentActionParameters? parameters,
        DocumentActionContext? context,
        int? documentId,
        bool isDuplicate,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once before dispatch, so a cancelled request does not even
        // resolve the cabinet identity.
        cancellationToken.ThrowIfCancellationRequested();
        // The cabinet identity is resolved for every type before the switch. Only the stock-take
        // and payslip arms use it; the invoice arm looks it up again itself.
        CabinetIdentityDto cabinet = _custom.Find();

        return type switch
        {
            DocumentType.Prescription => BuildPrescriptionAsync(
                sourceId, language, cancellationToken),
            DocumentType.AppointmentTicket => BuildAppointmentTicketAsync(
                sourceId, language, cancellationToken),
            DocumentType.MedicalCertificate => BuildMedicalCertificateAsync(
                sourceId, language, cancellationToken),
            DocumentType.CareSheet => BuildCareSheetAsync(
                sourceId, language, cancellationToken),
            DocumentType.PaymentTicket => BuildPaymentTicketAsync(
                sourceId, language, cancellationToken),
            DocumentType.DebtorStatement => BuildDebtorStatementAsync(
                sourceId, language, cancellationToken),
            DocumentType.Quote => BuildQuoteAsync(
                sourceId, language, cancellationToken),
            DocumentType.Invoice => BuildInvoiceAsync(
                sourceId, language, isDuplicate, documentId, cancellationToken),
            DocumentType.WorkOrder => BuildWorkOrderAsync(sourceId, language, cancellationToken),
            DocumentType.StockTakeReport => BuildStockTakeAsync(
                sourceId, language, isDuplicate, documentId, cabinet, cancellationToken),
            // The fiscal exports are served by the ISessionActions facade's typed methods
            // (UI_UX_SPEC §7.12) — they carry context + payslip id, not the generic
            // DocumentPreviewRequest shape.
            DocumentType.Payslip => BuildPayslipAsync(
                sourceId, language, isDuplicate, documentId, cabinet, cancellationToken),
            // The accounting reports: the quarter/CNAS terms ride the request's
            // parameters bag.
            DocumentType.G50Mirror => BuildG50MirrorAsync(
                parameters?.Year ?? 0, parameters?.Quarter ?? 0,
                language, cancellationToken),
            DocumentType.CasnosSheet => BuildCasnosSheetAsync(
                parameters?.Year ?? 0, parameters?.Quarter ?? 0,
                parameters?.Intermediate ?? true,
                parameters?.EmployerName,
                parameters?.Cabinet,
                language, cancellationToken),
            // Saved editable models (§13) — CustomService builds + logs (the invoice precedent),
            // and its module→domain remap keeps this layer below the Modules project.
            _ when type.ToString().StartsWith("Custom", StringComparison.Ordinal) =>
                _custom.BuildAsync(
                    SelvoMex.Domain.Enums.DocumentCatalogue.TypeFromActionCode(type),
                    documentId ?? sourceId, cancellationToken),
            _ => Task.FromResult(
                new DocumentOperationResult<DocumentPayloadDto>(
                    DocumentOperationStatus.NotFound, null, null, null))
        };
    }

    /// <summary>True for the two operator-print ledgers (journal + grand livre;
    /// 16-UI-UX-SPEC-ACTUALIZED §B). Neither is fiscal; the Préview PDF button serves both and
    /// the row's Cycles cell turns non-fiscal so the declaration is not attributed to them
    /// (the ledger covers a calendar period, not a fiscal quarter).</summary>
    internal static bool IsLedgerType(DocumentType type) =>
        type is DocumentType.LedgerBook or DocumentType.GrandLivre;

    /// <summary>
    /// This class forwards calls unchanged to CustomDocumentService. The switch and the invoice
    /// path reach custom documents and the cabinet identity only through it.
    /// </summary>
    private sealed class Custom
    {
        private readonly CustomDocumentService _service;

        public Custom(CustomDocumentService service)
        {
            _service = service;
        }

        public CabinetIdentityDto Find()
        {
            return _service.Find();
        }

        public Task<DocumentOperationResult<DocumentPayloadDto>> BuildAsync(
            DocumentType type,
            int id,
            CancellationToken cancellationToken = default)
        {
            return _service.BuildAsync(type, id, cancellationToken);
        }
    }
}
