using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Shared document flow: preview, emission, reprint and archive calls against the API
/// surface, no literal URLs at the call sites.
/// </summary>
public interface IDocumentsApiClient
{
    /// <summary>
    /// Resolves the document payload for an existing source so the shell can show the print menu.
    /// </summary>
    Task<DocumentPayloadDto> PreviewAsync(DocumentPreviewRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms the operator's selection as an emitted document. Outcomes are returned as a
    /// result value.
    /// </summary>
    Task<DocumentEmissionResultDto> EmitAsync(DocumentEmissionRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reprints an already emitted document, optionally in another language.
    /// </summary>
    Task<DocumentPayloadDto> ReprintAsync(int documentId, Language? language = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that an output of the document was requested by the operator.
    /// </summary>
    Task RecordOutputAsync(int documentId, DocumentOutputKind kind, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads the PDF rendered by the client as the document's archive.
    /// </summary>
    Task SaveArchiveAsync(int documentId, byte[] pdf, CancellationToken cancellationToken = default);

    /// <summary>Downloads the archived PDF of one document.</summary>
    Task<byte[]> DownloadArchiveAsync(int documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Documents of one patient for the Documents tab, optionally limited to some types.
    /// </summary>
    Task<PagedResult<PrintableDocumentRowDto>> ListForPatientAsync(int patientId, IReadOnlyList<DocumentType>? types = null, CancellationToken cancellationToken = default);
}
