/*
 * Builds printable document payloads for many document types, issues them with numbers, rebuilds
 * stored documents as duplicates, serves archived PDF files and records print or export actions.
 * Preview, emission and reprint all go through BuildAsync. BuildAsync loads the cabinet identity
 * and dispatches by document type to a per-type builder that reads the source entity. It then
 * marks the payload as trial when the license state calls for it. Emission builds once to validate
 * the source, inserts a PrintableDocument row inside a transaction, then builds again with the
 * assigned number and id, while the parameters saved as JSON let later reprints reuse the same
 * inputs.
 */
using System;
using System.Buffers;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Services.Settings;
using SelvoMex.Services.Licensing;
using SelvoMex.Services.Appointments;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Patients;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Documents;

/// <summary>
/// Sistemul unificat de planșe printabile: previzualizare, emitere cu
/// numerotare, reimprimare fidelă (duplicat) a documentelor emise și
/// jurnalizarea tipăririlor/exporturilor.
/// </summary>
public sealed partial class DocumentService(SelvoMexDbContext db, ISettingService settings, IClock clock,
    DocumentsOptions options, ILicenseService licenses, ILogger<DocumentService> logger) : IDocumentService
{
    /// <summary>
    /// Sequence codes for the appointment ticket, certificate and payment ticket types.
    /// </summary>
    private const string AppointmentTicketSequenceCode = "TKR";
    private const string CertificateSequenceCode = "CRT";
    private const string PaymentTicketSequenceCode = "TKP";
    /// <summary>
    /// The standard "D4" format pads an integer to at least four digits, so 7 becomes "0007".
    /// </summary>
    private const string NumberFormat = "D4";

    /// <summary>
    /// Audit action names written by RecordOutputAsync: Print for DocumentOutputKind.Print, Export
    /// for every other kind.
    /// </summary>
    private const string PrintAction = "Print";
    private const string ExportAction = "Export";

    /// <summary>
    /// Opțiunile de serializare pentru parametrii documentului (coloana PayloadJson).
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly SelvoMexDbContext _db = db;
    private readonly ISettingService _settings = settings;
    private readonly IClock _clock = clock;
    private readonly DocumentsOptions _options = options;
    private readonly ILicenseService _licenses = licenses;
    private readonly ILogger<DocumentService> _logger = logger;

    private static readonly DeclarationType[] MirrorableDeclarationTypes;

    /// <summary>Aperçu sans effet de bord : aucun numéro consommé, aucune ligne enregistrée.</summary>
    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPreviewAsync(
        DocumentPreviewRequest request, CancellationToken cancellationToken, DocumentActionContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Fiscal types need the Admin role, and a null context fails the role check, so a fiscal
        // preview without context returns Forbidden.
        if (IsFiscalType(request.Type) && context?.Role != UserRole.Admin)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.Forbidden, null, null, null);

        // With no number, no document id and isDuplicate false, the payload is unnumbered and
        // nothing is saved.
        return await BuildAsync(request.Type, request.SourceId, request.Language, request.Parameters,
            null, null, false, cancellationToken);
    }

    public async Task<DocumentOperationResult<DocumentEmissionResultDto>> EmitAsync(
        DocumentEmissionRequest request, DocumentActionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);
        if (IsFiscalType(request.Type) && context.Role != UserRole.Admin)
            return new DocumentOperationResult<DocumentEmissionResultDto>(DocumentOperationStatus.Forbidden, null, null, null);

        // This first build runs before anything is saved, so a missing source or unhandled type
        // returns its status without resolving a number or inserting a row.
        var preview = await BuildAsync(request.Type, request.SourceId, request.Language, request.Parameters,
            null, null, false, cancellationToken);
        if (preview.Status != DocumentOperationStatus.Success)
            return new DocumentOperationResult<DocumentEmissionResultDto>(preview.Status, null, preview.ErrorCode, null);

        // The patient id is resolved up front so it can be stored on the new row.
        var patientId = await ResolvePatientIdAsync(request.Type, request.SourceId, cancellationToken);

        // For source-bound types, the earliest row (lowest Id) with the same type and source is
        // reused instead of issuing a new number.
        if (IsBoundToSource(request.Type))
        {
            var existing = await _db.PrintableDocuments.AsNoTracking()
                .Where(d => d.Type == request.Type && d.SourceEntityId == request.SourceId)
                .OrderBy(d => d.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (existing is not null)
            {
                // The duplicate is rebuilt from the parameters saved with the existing row; the
                // request parameters are used only when the stored JSON reads back as null.
                var duplicate = await BuildAsync(request.Type, request.SourceId, request.Language,
                    ReadParameters(existing.PayloadJson) ?? request.Parameters, existing.Number, existing.Id, true,
                    cancellationToken);
                if (duplicate.Status != DocumentOperationStatus.Success)
                    return new DocumentOperationResult<DocumentEmissionResultDto>(duplicate.Status, null, duplicate.ErrorCode, null);
                // The true flag tells the caller that an existing document was returned rather
                // than a new one issued.
                return new DocumentOperationResult<DocumentEmissionResultDto>(DocumentOperationStatus.Success,
                    new DocumentEmissionResultDto(existing.Id, existing.Number, duplicate.Value, true), null, null);
            }
        }

        // Number resolution and the insert share one transaction, so the number is committed only
        // together with its row; disposing the transaction without a commit rolls the work back if
        // a step throws.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        var number = await ResolveNumberAsync(request.Type, request.SourceId, cancellationToken);
        var document = new PrintableDocument
        {
            Type = request.Type,
            Number = number,
            PatientId = patientId,
            SourceEntityType = SourceEntityTypeOf(request.Type),
            SourceEntityId = request.SourceId,
            Language = request.Language,
            PayloadJson = WriteParameters(request.Parameters),
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId,
        };
        _db.PrintableDocuments.Add(document);
        // Saving assigns document.Id, which the log entry and the final build both use.
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // A null number is logged as "-".
        LogDocumentEmitted(request.Type, document.Id, number ?? "-");

        // Second build, now with the issued number and id, marked as an original. The row is
        // already committed, so a failure here returns the builder's status while the row stays
        // saved.
        var built = await BuildAsync(request.Type, request.SourceId, request.Language, request.Parameters,
            number, document.Id, false, cancellationToken);
        if (built.Status != DocumentOperationStatus.Success)
            return new DocumentOperationResult<DocumentEmissionResultDto>(built.Status, null, built.ErrorCode, null);
        return new DocumentOperationResult<DocumentEmissionResultDto>(DocumentOperationStatus.Success,
            new DocumentEmissionResultDto(document.Id, number, built.Value, false), null, null);
    }

    public async Task<DocumentOperationResult<DocumentPayloadDto>> BuildReprintAsync(
        int documentId, Language? language, CancellationToken cancellationToken)
    {
        var document = await _db.PrintableDocuments.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == documentId, cancellationToken);
        // Unknown ids and rows without a source entity id both give NotFound, because a payload
        // can only be rebuilt from its source.
        if (document?.SourceEntityId is not int sourceId)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null, null, null);

        // A requested language overrides the stored one; parameters, number and id come from the
        // row and isDuplicate is true, so the reprint carries the original number.
        return await BuildAsync(document.Type, sourceId, language ?? document.Language,
            ReadParameters(document.PayloadJson), document.Number, document.Id, true, cancellationToken);
    }

    public async Task<DocumentOperationResult> RecordOutputAsync(
        int documentId, DocumentOutputKind kind, DocumentActionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The existence check runs first so unknown ids return NotFound instead of being audited.
        if (!await _db.PrintableDocuments.AnyAsync(d => d.Id == documentId, cancellationToken))
            return new DocumentOperationResult(DocumentOperationStatus.NotFound, null);

        // The audit entry is recorded against the "PrintableDocument" entity with the document id.
        AddAudit("PrintableDocument", documentId, kind == DocumentOutputKind.Print ? PrintAction : ExportAction, context);
        await _db.SaveChangesAsync(cancellationToken);
        return new DocumentOperationResult(DocumentOperationStatus.Success, null);
    }

    public async Task<DocumentArchiveFile> OpenArchiveAsync(int documentId, CancellationToken cancellationToken)
    {
        var document = await _db.PrintableDocuments.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == documentId, cancellationToken);
        var storedPath = document?.FilePath;
        // Returns null both for an unknown id and for a document with no stored file path.
        if (string.IsNullOrEmpty(storedPath))
            return null;

        // The stored path goes through TryResolveStoragePath before any read; an unresolvable path
        // or a missing file is logged and also yields null.
        if (!TryResolveStoragePath(storedPath, out var fullPath) || !File.Exists(fullPath))
        {
            LogArchiveUnavailable(document.Id);
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        // The download name is the document number, or the type name when there is none, so an
        // Invoice with no number becomes "Invoice.pdf".
        var fileName = (document.Number ?? document.Type.ToString()) + ".pdf";
        return new DocumentArchiveFile(bytes, fileName);
    }

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildAsync(DocumentType type, int sourceId,
        Language language, DocumentParametersDto parameters, string number, int? documentId, bool isDuplicate,
        CancellationToken cancellationToken)
    {
        // The cabinet identity is fetched once here and handed to whichever builder runs.
        var cabinet = await _settings.GetCabinetIdentityAsync(cancellationToken);
        var built = await BuildCoreAsync(type, sourceId, language, parameters, number, documentId, isDuplicate,
            cabinet, cancellationToken);
        // Failures and null payloads pass through unchanged; the license is only checked after a
        // successful build.
        if (built.Status != DocumentOperationStatus.Success || built.Value is not { } payload)
            return built;

        var license = await _licenses.GetStatusAsync(cancellationToken);
        // Trial, Expired, Suspended and Revoked states return a copy with IsTrial set to true; any
        // other state returns the built result as is.
        return RequiresTrialWatermark(license.State) ? Ok(payload with { IsTrial = true }) : built;
    }

    private static bool RequiresTrialWatermark(LicenseState state) =>
        state is LicenseState.Trial or LicenseState.Expired or LicenseState.Suspended or LicenseState.Revoked;

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildCoreAsync(DocumentType type, int sourceId,
        Language language, DocumentParametersDto parameters, string number, int? documentId, bool isDuplicate,
        CabinetIdentityDto cabinet, CancellationToken cancellationToken)
    {
        // Each type maps to one builder, and any type not listed gives NotFound. G50Mirror and
        // BncAnnualRecap share one builder. Parameter order differs between builders, so match
        // each signature when adding a case.
        switch (type)
        {
            case DocumentType.Prescription:
                return await BuildPrescriptionAsync(sourceId, language, number, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.AppointmentTicket:
                return await BuildAppointmentTicketAsync(sourceId, language, number, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.MedicalCertificate:
                return await BuildCertificateAsync(sourceId, language, parameters, number, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.CareSheet:
                return await BuildCareSheetAsync(sourceId, parameters, language, number, isDuplicate, documentId, cabinet, cancellationToken);
            case DocumentType.PaymentTicket:
                return await BuildPaymentTicketAsync(sourceId, language, number, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.DebtorStatement:
                return await CreateStatementAsync(sourceId, language, number, isDuplicate, documentId, cabinet, cancellationToken);
            case DocumentType.Quote:
                return await BuildQuoteAsync(sourceId, language, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.Invoice:
                return await BuildInvoiceAsync(sourceId, language, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.WorkOrder:
                return await BuildWorkOrderAsync(sourceId, language, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.StockTakeReport:
                return await BuildStockTakeReportAsync(sourceId, language, isDuplicate, documentId, cabinet, cancellationToken);
            case DocumentType.StockPeriodReport:
                return await BuildStockPeriodReportAsync(language, parameters, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.LedgerBook:
                return await BuildLedgerBook(parameters, language, isDuplicate, documentId, cabinet, cancellationToken);
            case DocumentType.G50Mirror:
            case DocumentType.BncAnnualRecap:
                return await BuildG50MirrorAsync(sourceId, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.Payslip:
                return await BuildPayslipAsync(sourceId, language, documentId, isDuplicate, cabinet, cancellationToken);
            case DocumentType.CasnosSheet:
                return await BuildCasnosSheetAsync(sourceId, language, cancellationToken, isDuplicate, documentId, cabinet);
            default:
                return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null, null, null);
        }
    }

    /// <summary>
    /// These five types are the ones BuildPreviewAsync and EmitAsync restrict to the Admin role.
    /// </summary>
    private static bool IsFiscalType(DocumentType type) =>
        type is DocumentType.G50Mirror or DocumentType.LedgerBook or DocumentType.Payslip or DocumentType.CasnosSheet
            or DocumentType.BncAnnualRecap;

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildPrescriptionAsync(int prescriptionId,
        Language language, string number, int? documentId, bool isDuplicate, CabinetIdentityDto cabinet,
        CancellationToken cancellationToken)
    {
        // The filtered Include loads lines in DisplayOrder, so the printed lines follow that
        // order, and each line brings its Medication for the label.
        var prescription = await _db.Prescriptions.AsNoTracking()
            .Include(p => p.Patient)
            .Include(p => p.Practitioner)
            .Include(p => p.Lines.OrderBy(l => l.DisplayOrder))
                .ThenInclude(l => l.Medication)
            .FirstOrDefaultAsync(p => p.Id == prescriptionId, cancellationToken);
        if (prescription is null)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null, null, null);

        // Each line becomes a composed medication label, its dosage and its duration in days.
        var lines = prescription.Lines
            .Select(line => new PrescriptionDocumentLineDto(ComposeMedicationLabel(line), line.Dosage, line.DurationDays))
            .ToList();
        var body = new PrescriptionDocumentDto(prescription.Id, prescription.IssuedDate, BuildPatient(prescription.Patient),
            ComposePractitionerLine(prescription.Practitioner), prescription.PatientWeightKg, lines, prescription.Notes);

        // The printed number is the prescription's own Number. The body fills the prescription
        // slot, the remaining slots stay null, and IsTrial starts false until BuildAsync applies
        // the license check.
        return Ok(new DocumentPayloadDto(DocumentType.Prescription, language, prescription.Number, isDuplicate,
            documentId, cabinet, body, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, false));
    }

    private async Task<DocumentOperationResult<DocumentPayloadDto>> BuildAppointmentTicketAsync(int appointmentId,
        Language language, string number, int? documentId, bool isDuplicate, CabinetIdentityDto cabinet,
        CancellationToken cancellationToken)
    {
        // The practitioner is included because its FullName is printed on the ticket.
        var appointment = await _db.Appointments.AsNoTracking()
            .Include(a => a.Patient)
            .Include(a => a.Practitioner)
            .FirstOrDefaultAsync(a => a.Id == appointmentId, cancellationToken);
        if (appointment is null)
            return new DocumentOperationResult<DocumentPayloadDto>(DocumentOperationStatus.NotFound, null, null, null);

        // The date on the ticket comes from the clock at build time, so a reprint shows the day it
        // was rebuilt.
        var body = new AppointmentTicketDocumentDto(appointment.Id, BuildPatient(appointment.Patient),
            appointment.StartAt, appointment.Practitioner.FullName, appointment.Reason, _clock.Today);

        // The ticket body takes the appointment slot, the second body position; all other slots
        // stay null and IsTrial starts false.
        return Ok(new DocumentPayloadDto(DocumentType.AppointmentTicket, language, number, isDuplicate, documentId,
            cabinet, null, body, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            false));
    }
}
