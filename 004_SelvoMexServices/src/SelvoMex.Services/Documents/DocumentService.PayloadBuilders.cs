/*
 * Builds the data payload for several document types: a medical certificate, a stock period
 * report, a payslip, a G50 mirror and a payment ticket. Each builder reads its source rows from
 * _db without tracking. If the source row is missing it returns NotFound, and if the parameters
 * fail it returns Invalid with an error code. Otherwise it fills one section of DocumentPayloadDto
 * and leaves every other section null. The caller's number, documentId, isDuplicate flag and
 * cabinet identity pass straight through, and each built section is dated with _clock.Today.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Settings;
using SelvoMex.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Resolves the certificate's time window from the parameters or from the consultation's
    /// defaults, then rejects an empty or reversed window before building anything.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCertificateAsync(
        int consultationId, Language language, DocumentParametersDto? parameters,
        string number, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // Patient and Practitioner are included because BuildPatient and the practitioner's
        // FullName read them below.
        var consultation = await _db.Consultations.AsNoTracking()
            .Include(c => c.Patient)
            .Include(c => c.Practitioner)
            .Include(c => c.WaitingQueueEntry)
            .FirstOrDefaultAsync(c => c.Id == consultationId, cancellationToken);
        if (consultation is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        // Each bound falls back on its own. The default end is computed from the resolved start,
        // so a caller-supplied start still moves the default end.
        TimeOnly start = parameters?.StartTime ?? DefaultStartTime(consultation);
        TimeOnly end = parameters?.EndTime ?? DefaultEndTime(consultation, start);
        // Equal times are rejected as well. A start of 09:00 with an end of 09:00 returns Invalid
        // with ERR-M05-03.
        if (end <= start)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-03");
        }
        var certificate = new MedicalCertificateDocumentDto(
            consultation.Id,
            BuildPatient(consultation.Patient),
            consultation.Practitioner.FullName,
            consultation.Date,
            start,
            end,
            _clock.Today);
        return Ok(new DocumentPayloadDto(
            DocumentType.MedicalCertificate, language, number, isDuplicate, documentId, cabinet,
            Prescription: null,
            AppointmentTicket: null,
            Certificate: certificate,
            CareSheet: null,
            PaymentTicket: null,
            DebtorStatement: null,
            Quote: null,
            Invoice: null,
            WorkOrder: null,
            StockTakeReport: null,
            StockPeriodReport: null,
            Report: null,
            LedgerBook: null,
            G50Mirror: null,
            Payslip: null,
            CasnosSheet: null));
    }

    /// <summary>
    /// Summarises revenue and expenses over an inclusive date range given in the parameters. It has
    /// no document number, so null is passed for it.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockPeriodReportAsync(
        Language language, DocumentParametersDto? parameters, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // Both dates must be present and From must not be after To, or the result is Invalid with
        // ERR-M05-02. A one-day range where From equals To is accepted.
        if (parameters?.From is not { } fromDate || parameters.To is not { } toDate || fromDate > toDate)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");
        }
        // Four separate sums run over the same range: total revenue, expense totals, expenses per
        // category and revenue per payment method.
        long revenueCts = await StockLedger.SumRevenueAsync(_db, fromDate, toDate, cancellationToken);
        ExpenseTotals expenses = await ExpenseLedger.SumPeriodAsync(_db, fromDate, toDate, cancellationToken);
        IReadOnlyList<ExpenseGroupTotal> byCategory = await ExpenseLedger.SumByCategoryAsync(_db, fromDate, toDate, cancellationToken);
        IReadOnlyList<RevenueMethodTotal> byMethod = await StockLedger.SumRevenueByMethodAsync(_db, fromDate, toDate, cancellationToken);
        // Arabic labels are fetched in one query, and only for the categories that appear in the
        // period's totals.
        var categoryIds = byCategory.Select(g => g.Id).ToList();
        var arabicLabels = await _db.ExpenseCategories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.LabelAr, cancellationToken);
        // The net figure is revenue minus expenses TTC and can be negative. For example, 120000
        // revenue against 150000 expenses gives -30000.
        var data = new StockPeriodReportDocumentDto(
            fromDate,
            toDate,
            revenueCts,
            expenses.TotalTtcCts,
            revenueCts - expenses.TotalTtcCts,
            [.. byCategory.Select(g => new StockPeriodCategoryDto(
                new LocalizedLabel(g.Label, arabicLabels.TryGetValue(g.Id, out string? ar) ? ar : g.Label),
                g.AmountCts, g.LineCount))],
            [.. byMethod.Select(m => new StockPeriodMethodDto(
                (PaymentMethod)m.Method, m.AmountCts, m.LineCount))],
            _clock.Today);
        return Ok(new DocumentPayloadDto(
            DocumentType.StockPeriodReport, language, null, isDuplicate, documentId, cabinet,
            Prescription: null, AppointmentTicket: null, Certificate: null, CareSheet: null,
            PaymentTicket: null, DebtorStatement: null, Quote: null, Invoice: null, WorkOrder: null,
            StockTakeReport: null,
            StockPeriodReport: data,
            Report: null, LedgerBook: null, G50Mirror: null, Payslip: null, CasnosSheet: null));
    }

    /// <summary>
    /// Turns a stored payslip into printable Cts amounts, with the employee's identity pulled in
    /// through the projection.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPayslipAsync(
        int payslipId, Language language, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // The projection reads the Employee columns through the navigation property in the same
        // query, so no Include is needed.
        var slip = await _db.Payslips.AsNoTracking()
            .Where(p => p.Id == payslipId)
            .Select(p => new
            {
                p.Year, p.Month,
                p.GrossSalary, p.CnasBase, p.CnasEmployee, p.CnasEmployer,
                p.IrgBase, p.IrgWithheld, p.NetPay,
                p.Employee.LastName, p.Employee.FirstName,
                p.Employee.Position, p.Employee.SocialSecurityNumber,
            })
            .FirstOrDefaultAsync(cancellationToken);
        if (slip is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        // The third amount is gross minus CnasBase. For example, a gross of 60000.00 gives 6000000
        // Cts and a base of 55000.00 gives 5500000 Cts, leaving 500000.
        long grossCts = ExpenseLedger.ToCts(slip.GrossSalary);
        long postSalaryCts = ExpenseLedger.ToCts(slip.CnasBase);
        var doc = new PayslipDocumentDto(
            $"{slip.LastName} {slip.FirstName}".Trim(),
            slip.Position,
            slip.SocialSecurityNumber ?? string.Empty,
            slip.Year,
            slip.Month,
            grossCts,
            postSalaryCts,
            grossCts - postSalaryCts,
            ExpenseLedger.ToCts(slip.CnasEmployee),
            ExpenseLedger.ToCts(slip.CnasEmployer),
            ExpenseLedger.ToCts(slip.IrgBase),
            ExpenseLedger.ToCts(slip.IrgWithheld),
            ExpenseLedger.ToCts(slip.NetPay),
            _clock.Today);
        // The thirteen positional nulls fill the sections from Prescription through LedgerBook.
        // Only the payslip section is set, and no document number is passed.
        return Ok(new DocumentPayloadDto(
            DocumentType.Payslip, language, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, null,
            G50Mirror: null, Payslip: doc, CasnosSheet: null));
    }

    /// <summary>
    /// Takes no language parameter because the mirror is always produced in French.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildG50MirrorAsync(
        int declarationId, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        Declaration? decl = await _db.Declarations.AsNoTracking().FirstOrDefaultAsync(
            d => d.Id == declarationId, cancellationToken);
        if (decl is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        // Lines are ordered by Id so the printed rubric order is stable between runs.
        var lines = await _db.G50Lines.AsNoTracking()
            .Where(l => l.DeclarationId == decl.Id)
            .OrderBy(l => l.Id)
            .ToListAsync(cancellationToken);
        // Base and Amount go through ToCts, while Rate is copied unconverted.
        var mirror = new G50MirrorDocumentDto(
            decl.PeriodKey,
            [.. lines.Select(l => new G50MirrorLineDto(
                l.RubricCode, l.LabelFr, ExpenseLedger.ToCts(l.Base), l.Rate, ExpenseLedger.ToCts(l.Amount)))],
            ExpenseLedger.ToCts(decl.TotalAmount),
            FrenchStatus(decl.Status),
            decl.FiledDate,
            decl.PaidDate,
            _clock.Today,
            FormTitle: FrenchFormTitle(decl.Type));
        return Ok(new DocumentPayloadDto(
            DocumentType.G50Mirror, Language.Fr, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, null,
            G50Mirror: mirror, Payslip: null, CasnosSheet: null));
    }

    /// <summary>
    /// Any status other than the three listed, including a draft, prints as "Brouillon".
    /// </summary>
    private static string FrenchStatus(DeclarationStatus status) => status switch
    {
        DeclarationStatus.Generated => "Générée",
        DeclarationStatus.Filed => "Déposée",
        DeclarationStatus.Paid => "Payée",
        _ => "Brouillon",
    };

    /// <summary>
    /// Declaration types other than the four listed give a null FormTitle.
    /// </summary>
    private static string? FrenchFormTitle(DeclarationType type) => type switch
    {
        DeclarationType.G12 => "G12",
        DeclarationType.G12Bis => "G12 bis",
        DeclarationType.G13 => "G13",
        DeclarationType.G1 => "G1",
        _ => null,
    };

    /// <summary>
    /// Builds a payment receipt that shows the amount paid and the balance still owed on the
    /// related receivable.
    /// </summary>
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPaymentTicketAsync(
        int paymentId, Language language, string number, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        Payment? payment = await _db.Payments.AsNoTracking()
            .Include(p => p.Patient)
            .FirstOrDefaultAsync(p => p.Id == paymentId, cancellationToken);
        if (payment is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        // The receivable is looked up by the payment's ReceivableId in a second query. If none is
        // found, the outstanding balance prints as 0 rather than failing.
        Receivable? receivable = await _db.Receivables.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == payment.ReceivableId, cancellationToken);
        // Amounts here are converted with ReceivableLedger.ToCts, not the ExpenseLedger version
        // used by the other builders.
        var ticket = new PaymentTicketDocumentDto(
            payment.Id,
            BuildPatient(payment.Patient),
            ReceivableLedger.ToCts(payment.Amount),
            payment.Method,
            receivable is null ? 0L : ReceivableLedger.ToCts(receivable.OutstandingBalance),
            payment.PaidAt,
            _clock.Today);
        return Ok(new DocumentPayloadDto(
            DocumentType.PaymentTicket, language, number, isDuplicate, documentId, cabinet,
            Prescription: null,
            AppointmentTicket: null,
            Certificate: null,
            CareSheet: null,
            PaymentTicket: ticket,
            DebtorStatement: null,
            Quote: null,
            Invoice: null,
            WorkOrder: null,
            StockTakeReport: null,
            StockPeriodReport: null,
            Report: null,
            LedgerBook: null,
            G50Mirror: null,
            Payslip: null,
            CasnosSheet: null));
    }
}
