using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Analytics;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Numbering;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Settings;
using SelvoMex.Services.Stock;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCertificateAsync(
        int consultationId, Language language, DocumentParametersDto? parameters,
        string number, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        var consultation = await _db.Consultations.AsNoTracking()
            .Include(c => c.Patient)
            .Include(c => c.Practitioner)
            .Include(c => c.WaitingQueueEntry)
            .FirstOrDefaultAsync(c => c.Id == consultationId, cancellationToken);
        if (consultation is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        TimeOnly start = parameters?.StartTime ?? DefaultStartTime(consultation);
        TimeOnly end = parameters?.EndTime ?? DefaultEndTime(consultation, start);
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
            MedicalCertificate: certificate,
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

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCareSheetAsync(
        int patientId, Language language, DocumentParametersDto? parameters,
        string number, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        DateOnly from = parameters?.From ?? _clock.Today.AddMonths(-12);
        DateOnly to = parameters?.To ?? _clock.Today;
        if (from > to)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");
        }
        var consultations = await _db.Consultations.AsNoTracking()
            .Include(c => c.Practitioner)
            .Include(c => c.Patient).ThenInclude(p => p!.Allergies)
            .Include(c => c.Prescriptions).ThenInclude(r => r.Items).ThenInclude(i => i.CatalogItem)
            .Where(c => c.PatientId == patientId && !c.IsArchived
                && c.Date >= from && c.Date <= to
                && c.Status != ConsultationStatus.Planifiee
                && c.Status != ConsultationStatus.Absent)
            .OrderByDescending(c => c.Date)
            .ThenByDescending(c => c.CreatedAt)
            .Take(500)
            .ToListAsync(cancellationToken);
        var atcCodes = consultations.SelectMany(c => c.Prescriptions)
            .SelectMany(p => p.Items).Select(i => i.CatalogItem!.AtcCode)
            .Where(code => code is not null).Select(code => code!).Distinct().ToList();
        var pregnancies = atcCodes.Count == 0 ? new HashSet<string>()
            : (await _db.PregnancyReferences.AsNoTracking()
                .Where(r => atcCodes.Contains(r.AtcCode) && r.IsActive).Select(r => r.AtcCode)
                .ToListAsync(cancellationToken)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Patient? patient = consultations.Select(c => c.Patient).FirstOrDefault();
        var lines = consultations.SelectMany(c => c.Prescriptions).SelectMany(p => p.Items)
            .Select(i => new CareSheetLineDto(
                i.PrescribedDesignation,
                i.PrescribedDosageText ?? string.Empty,
                i.PrescribedUnitPriceCts,
                i.PatientTtcCts,
                i.CatalogItem?.MedicationForm is { } form ? ((QuantityUnit?)form).ToQuantityUnitLabel() : null,
                i.CatalogItem?.CommonName ?? string.Empty,
                i.CatalogItem?.MedicationClass is { } cls ? ((MedicationClass?)cls).ToMedicationClassLabel() : null,
                i.CatalogItem?.AtcCode is { } atc && pregnancies.Contains(atc)))
            .ToList();
        IReadOnlyList<int> vatRates = lines.Select(l => l.PatientTtcCts == 0
            || l.UnitPriceCts == 0 || l.PatientTtcCts % l.UnitPriceCts != 0
                ? (int?)null
                : (int)(l.PatientTtcCts / l.UnitPriceCts))
            .Where(r => r is not null).Select(r => r!.Value).Distinct().ToList();
        var careSheet = new CareSheetDocumentDto(
            patient?.Id ?? patientId,
            patient is null ? string.Empty : BuildPatient(patient).FullName,
            public_name: patient?.PublicName?.NormalizeSpacing() ?? string.Empty,
            primary_name: patient?.PrimaryProfessional?.DisplayName ?? string.Empty,
            preferred_pharmacy: patient?.PreferredPharmacy?.DisplayName ?? string.Empty,
            vat_rates: vatRates,
            allergies: (patient?.Allergies ?? Array.Empty<PatientAllergy>())
                .Select(a => a.Substance).ToList(),
            consultations: consultations.Select(c => c.Date).ToList(),
            lines: lines,
            total_ttc_cts: lines.Sum(l => l.PatientTtcCts),
            generated_on: _clock.Today);
        return Ok(new DocumentPayloadDto(
            DocumentType.CareSheet, language, number, isDuplicate, documentId, cabinet,
            Prescription: null,
            AppointmentTicket: null,
            MedicalCertificate: null,
            CareSheet: careSheet,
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

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockTakeReportAsync(
        int stockTakeId, Language language, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        StockTake? take = await _db.StockTakes.AsNoTracking().FirstOrDefaultAsync(
            s => s.Id == stockTakeId, cancellationToken);
        if (take is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        IReadOnlyList<StockTakeLine> loaded = await _db.StockTakeLines.AsNoTracking()
            .Where(l => l.StockTakeId == stockTakeId)
            .Include(l => l.CatalogItem)
            .Include(l => l.Unit)
            .ToListAsync(cancellationToken);
        JustifyPageSplit.Enforce(
            [.. loaded.Select(l => l.CatalogItem?.CommonName?.NormalizeSpacing()
                ?? l.RawName?.NormalizeSpacing() ?? string.Empty)],
            language,
            "ER-M07-5");
        var lines = loaded
            .OrderBy(l => l.CatalogItem is null ? 1 : 0)
            .ThenBy(l => (l.CatalogItem?.CommonName ?? l.RawName)!, StringComparer.OrdinalIgnoreCase)
            .Select(l => new StockTakeReportLineDto(
                l.CatalogItem?.CommonName ?? l.RawName!,
                l.Unit!.Code,
                l.QuantityBefore,
                l.QuantityAfter,
                l.QuantityAfter - l.QuantityBefore,
                l.CatalogItem is null))
            .ToList();
        string? recordedByName = take.RecordedBy is { } userId
            ? await _db.Users.AsNoTracking().Where(u => u.Id == userId)
                .Select(u => (string?)u.FullName).FirstOrDefaultAsync(cancellationToken)
            : null;
        TooltipDto? tooltip = recordedByName is null && take.ProofPhotoPath is null
            ? null
            : new TooltipDto(
                recordedByName is null ? null : "Saisie par",
                recordedByName,
                take.ProofPhotoPath is null ? null : "Photo justificative",
                take.ProofPhotoPath);
        return Ok(new DocumentPayloadDto(
            DocumentType.StockTakeReport, language, null, isDuplicate, documentId, cabinet,
            Prescription: null, AppointmentTicket: null, MedicalCertificate: null, CareSheet: null,
            PaymentTicket: null, DebtorStatement: null, Quote: null, Invoice: null, WorkOrder: null,
            StockTakeReport: new StockTakeReportDocumentDto(take.TakenOn, lines, _clock.Today, tooltip),
            StockPeriodReport: null, Report: null, LedgerBook: null, G50Mirror: null, Payslip: null,
            CasnosSheet: null));
    }

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildStockPeriodReportAsync(
        Language language, DocumentParametersDto? parameters, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        if (parameters?.From is not { } fromDate || parameters.To is not { } toDate || fromDate > toDate)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");
        }
        long revenueCts = await StockLedger.SumRevenueAsync(_db, fromDate, toDate, cancellationToken);
        ExpenseTotals expenses = await ExpenseLedger.SumPeriodAsync(_db, fromDate, toDate, cancellationToken);
        IReadOnlyList<ExpenseGroupTotal> byCategory = await ExpenseLedger.SumByCategoryAsync(_db, fromDate, toDate, cancellationToken);
        IReadOnlyList<RevenueMethodTotal> byMethod = await StockLedger.SumRevenueByMethodAsync(_db, fromDate, toDate, cancellationToken);
        var categoryIds = byCategory.Select(g => g.Id).ToList();
        var arabicLabels = await _db.ExpenseCategories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.LabelAr, cancellationToken);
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
            Prescription: null, AppointmentTicket: null, MedicalCertificate: null, CareSheet: null,
            PaymentTicket: null, DebtorStatement: null, Quote: null, Invoice: null, WorkOrder: null,
            StockTakeReport: null,
            StockPeriodReport: data,
            Report: null, LedgerBook: null, G50Mirror: null, Payslip: null, CasnosSheet: null));
    }

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPayslipAsync(
        int payslipId, Language language, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        Payslip? slip = await _db.Payslips.AsNoTracking()
            .Include(p => p.Practitioner)
            .FirstOrDefaultAsync(p => p.Id == payslipId, cancellationToken);
        if (slip is null)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null);
        }
        var payload = PractitionerSalaryService.ReadPayload(slip);
        var doc = new PayslipDocumentDto(
            slip.Id, slip.DeliveredOn,
            slip.Practitioner.FullName, slip.Practitioner.Cnam,
            System.Text.Json.JsonSerializer.Serialize(payload),
            PrincipalTex: new TooltipDto("Traitant principal", slip.Practitioner.FullName),
            CnamTooltip: new TooltipDto(
                "Matricule CNAM du praticien",
                string.IsNullOrEmpty(slip.Practitioner.Cnam) ? "—" : slip.Practitioner.Cnam));
        return Ok(new DocumentPayloadDto(
            DocumentType.Payslip, language, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, null,
            G50Mirror: null, Payslip: doc, CasnosSheet: null));
    }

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
        var payload = SelvoMex.Services.Declarations.DeclarationPointerService.ReadPayload(decl);
        var mirror = new G50MirrorDocumentDto(
            decl.Id, decl.CapturedOn, decl.Type, FrenchStatus(decl.Status),
            System.Text.Json.JsonSerializer.Serialize(payload),
            FormTitle: FrenchFormTitle(decl.Type),
            Tooltips: new System.Collections.Generic.Dictionary<string, TooltipDto>());
        return Ok(new DocumentPayloadDto(
            DocumentType.G50Mirror, Language.Fr, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, null,
            G50Mirror: mirror, Payslip: null, CasnosSheet: null));
    }

    private static string FrenchStatus(DeclarationStatus status) => status switch
    {
        DeclarationStatus.Generated => "Générée",
        DeclarationStatus.Filed => "Déposée",
        DeclarationStatus.Paid => "Payée",
        _ => "Brouillon",
    };

    private static string? FrenchFormTitle(DeclarationType type) => type switch
    {
        DeclarationType.G12 => "G12",
        DeclarationType.G12bis => "G12 bis",
        DeclarationType.G13 => "G13",
        DeclarationType.G1 => "G1",
        _ => null,
    };

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCasnosSheetAsync(
        int year, Language language, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        int resolved = year > 0 ? year : _clock.Today.Year;
        SelvoMex.Services.Declarations.CasnosData casData =
            await SelvoMex.Services.Declarations.DeclarationPointerService.SumCASNOSAsync(_db, resolved, cancellationToken);
        var doc = new CasnosSheetDocumentDto(resolved, casData.TotalTtcCts, casData.InvoiceCount);
        return Ok(new DocumentPayloadDto(
            DocumentType.CasnosSheet, language, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, null,
            G50Mirror: null,
            Payslip: null,
            CasnosSheet: doc));
    }

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildLedgerBookAsync(
        Language language, DocumentParametersDto? parameters, int? documentId, bool isDuplicate,
        SelvoMex.Domain.Contracts.Settings.CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        if (parameters?.From is not { } fromDate || parameters.To is not { } toDate || fromDate > toDate)
        {
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Invalid, null, "ERR-M05-02");
        }
        IReadOnlyList<JournalEntryDto> entries = await JournalLedger.ListAsync(
            _db, fromDate, toDate, parameters.Type, cancellationToken);
        var doc = new LedgerBookDocumentDto(fromDate, toDate, PaperBook: false, Entries: entries);
        return Ok(new DocumentPayloadDto(
            DocumentType.LedgerBook, language, null, isDuplicate, documentId, cabinet,
            null, null, null, null, null, null, null, null, null, null, null, null, doc, null, null, null));
    }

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
        Receivable? receivable = await _db.Receivables.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == payment.ReceivableId, cancellationToken);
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
            MedicalCertificate: null,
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
