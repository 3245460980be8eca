using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Documents;

/// <summary>
/// Module M05 printable-document generation: the three printable outputs (prescription,
/// invoice, quote/estimate), their bilingual renderings, PDF output and AUDIT_TRAIL
/// recording, plus the flow variants named in §18.3 and the patient detail document tab
/// (FR: 18.3–18.7; ADR: ADR-046, ADR-045, ADR-018).
///
/// The service composes the previewed document content (data + the ui-docs analytic model
/// + domain-rendered text), serialises it to JSON for DOCUMENT.CONTENT_SNAPSHOT and
/// DOCUMENT_OUTPUT.CONTENT_SNAPSHOT (the documents are self-contained), insert the header
/// row and a GENERATED output row, record the written trace — exactly one AUDIT_TRAIL row
/// per emission in the emitting tenant (DOCUMENT_DATA_MODEL.md §4) — and return the payload;
/// the log row is appended in the same DbContext so the host's single SaveChangesAsync()
/// commits header + output + trace together. No FiscalDocument, CounterKey or tenant
/// counter row is ever touched (ADR-046).
/// </summary>
public interface IDocumentService
{
    /// <summary>
    /// Composes one printable document deterministically, without side effects: no header
    /// row, nothing consumed, nothing recorded; repeating the request yields the same
    /// content (§18.6 "prévisualiser le rendu" — useful before any print).
    /// </summary>
    Task<DocumentOperationResult<DocumentPayloadDto>> BuildPreviewAsync(
        DocumentPreviewRequest request,
        CancellationToken cancellationToken,
        DocumentActionContext? context = null);

    /// <summary>
    /// Real emission (only "Émettre pour de vrai", ADR-046): consumes the document number
    /// and emits the print payload with its PDF and AUDIT_TRAIL record. The transaction
    /// boundary belongs to the caller.
    /// </summary>
    Task<DocumentOperationResult<DocumentEmissionResultDto>> EmitAsync(
        DocumentEmissionRequest request,
        DocumentActionContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Reprint of an already emitted document: the content snapshot is decoded and
    /// re-rendered in the requested (or recorded) language — decorator check, language
    /// switch and rendering — without any database state change and without buildable PDF
    /// (§18.3.2 paragraph "langue" and §9.1 reprint sequence, ADR-018 + ADR-034). A header
    /// row never emitted is the NOT_FOUND path.
    /// </summary>
    Task<DocumentOperationResult<DocumentPayloadDto>> BuildReprintAsync(
        int documentId,
        Language? language,
        CancellationToken cancellationToken);

    /// <summary>
    /// Records one effective or attempted output (PRINTED / PDF_GENERATED / ARCHIVED) with
    /// its AUDIT_TRAIL row; an actually used PDF flips the native DOCUMENT.IS_PDF_GENERATED
    /// recommendation without changing the header row state. The
    /// transaction boundary belongs to the caller.
    /// </summary>
    Task<DocumentOperationResult> RecordOutputAsync(
        int documentId,
        DocumentOutputKind kind,
        DocumentActionContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Saves a document PDF copy under {PDF_ARCHIVE_PATH}\documents
    /// (DOCUMENT_PILOTAGE_RULES.md §4.9/§15.3, additive ADR-045): the stream content goes
    /// into a fresh tenant/period subfolder with a generated file name, the relative path is
    /// stored on the header row (PdfFilePath) with its ARCHIVED output row (MimeType
    /// application/pdf) and the AUDIT_TRAIL trace in the same DbContext graph. The caller
    /// owns the content validation (PDF + sanity/size policy) and the atomicity boundary.
    /// </summary>
    Task<DocumentOperationResult> SaveArchiveAsync(
        int documentId,
        Stream content,
        DocumentActionContext context,
        CancellationToken cancellationToken);

    /// <summary>Opens a document PDF copy; ArchivedFileMissingException if the file is gone.</summary>
    Task<DocumentArchiveFile> OpenArchiveAsync(
        int documentId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Printable-document repository of one patient detail (§18.7, ADR-045): this
    /// tenant/patient only, optional type filter, paginated, the newest first.
    /// </summary>
    Task<PagedResult<PrintableDocumentRowDto>> ListForPatientAsync(
        int patientId,
        IReadOnlyCollection<DocumentType> types,
        int page,
        int pageSize,
        CancellationToken cancellationToken);
}

public static class DocumentErrorCodes
{
    public const string EmptyPeriod = "ERR-M05-02";
    public const string InconsistentHours = "ERR-M05-03";
    public const string ArchivedFileMissing = "ERR-M05-06";
}

public enum DocumentOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4
}
