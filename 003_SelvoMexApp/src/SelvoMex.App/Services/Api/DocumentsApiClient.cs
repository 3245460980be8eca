using System.Globalization;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Desktop client of the document/archive/print API: preview, emission, reprint, the output
/// side-effect record, and the archive upload and download of a document's PDF.
/// </summary>
public sealed class DocumentsApiClient : IDocumentsApiClient
{
    private const string BaseRoute = "/api/documents";
    private const string FileFieldName = "file";

    private readonly ApiClient _api;

    public DocumentsApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <summary>Build a preview payload for a document.</summary>
    public Task<DocumentPayloadDto> PreviewAsync(DocumentPreviewRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<DocumentPreviewRequest, DocumentPayloadDto>(
            BaseRoute + "/preview", request, cancellationToken);
    }

    /// <summary>Emit a document.</summary>
    public Task<DocumentEmissionResultDto> EmitAsync(DocumentEmissionRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<DocumentEmissionRequest, DocumentEmissionResultDto>(
            BaseRoute + "/emit", request, cancellationToken);
    }

    /// <summary>Reprint a document. When <paramref name="language"/> is given it is passed
    /// as the language query value.</summary>
    public Task<DocumentPayloadDto> ReprintAsync(int documentId, Language? language = null,
        CancellationToken cancellationToken = default)
    {
        // The id is formatted with the invariant culture so the route never picks up
        // culture-specific digits or separators.
        var route = string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/{documentId}/reprint");
        // The enum travels by its name (for example "?language=Fr") and is left unescaped, which
        // works because enum names hold only identifier characters.
        if (language is Language chosen)
            route += "?language=" + chosen;
        return _api.GetAsync<DocumentPayloadDto>(route, cancellationToken);
    }

    /// <summary>Record an output side effect of the given kind for a document.</summary>
    public Task RecordOutputAsync(int documentId, DocumentOutputKind kind,
        CancellationToken cancellationToken = default)
    {
        // The kind goes into the query by enum name, not by its numeric value.
        return _api.PostAsync(
            string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/{documentId}/output?kind={kind}"),
            cancellationToken);
    }

    /// <summary>Archive a printed PDF: POST the raw bytes as a file upload to
    /// {BaseRoute}/{id}/file.</summary>
    public Task SaveArchiveAsync(int documentId, byte[] pdf, CancellationToken cancellationToken = default)
    {
        // The file is named after the document id, so document 42 uploads as "42.pdf" under the
        // "file" form field to /api/documents/42/file.
        return _api.PostFileAsync(
            BaseRoute + "/" + documentId.ToString(CultureInfo.InvariantCulture) + "/file",
            pdf, FileFieldName, documentId.ToString(CultureInfo.InvariantCulture) + ".pdf",
            "application/pdf", cancellationToken);
    }

    /// <summary>Download a document's archived PDF from {BaseRoute}/{id}/file, or null when
    /// there is none.</summary>
    public Task<byte[]?> DownloadArchiveAsync(int documentId, CancellationToken cancellationToken = default)
    {
        // This uses the same /{id}/file route as SaveArchiveAsync, so whatever is uploaded there
        // is what comes back here.
        return _api.GetBytesOrNullAsync(
            BaseRoute + "/" + documentId.ToString(CultureInfo.InvariantCulture) + "/file",
            cancellationToken);
    }

    /// <summary>A patient's printable documents. An empty or null type list means every
    /// type.</summary>
    public Task<PagedResult<PrintableDocumentRowDto>> ListForPatientAsync(int patientId,
        IReadOnlyList<DocumentType>? types = null,
        CancellationToken cancellationToken = default)
    {
        var route = string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/patient/{patientId}");

        // A multi-value filter travels as a repeated query value.
        if (types is not null && types.Count > 0)
        {
            // The filter repeats the key once per type, for example [A, B] gives
            // "?types=A&types=B". With no types there is no query at all, which the server reads
            // as every type.
            route += "?" + string.Join("&", types.Select(t => "types=" + t));
        }

        return _api.GetAsync<PagedResult<PrintableDocumentRowDto>>(route, cancellationToken);
    }
}
