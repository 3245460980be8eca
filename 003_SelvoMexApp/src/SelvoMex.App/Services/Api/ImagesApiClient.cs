/*
 * Builds the imaging API routes and hands each request to the shared ApiClient. Query strings are
 * assembled by Append, which skips null values, escapes each value and switches the separator from
 * '?' to '&' after the first pair. Dates use a fixed pattern and numbers use the invariant
 * culture, so the query reads the same on any regional setting. File downloads go through
 * GetFileAsync, which turns an absent body into an ApiException.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client de l'API d'imagerie (<c>/api/patients/{id}/images</c>, <c>/api/images</c>) : galerie,
/// consultations de rattachement, import du fichier brut, miniature, original, correction,
/// suppression et restauration.
/// </summary>
public sealed class ImagesApiClient : IImagesApiClient
{
    private const string ImagesRoute = "/api/images";
    /// <summary>
    /// The pattern has a four-digit year and a two-digit month and day. It is formatted with the
    /// invariant culture, so separators and digits never follow the user's regional settings.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    // Code d'erreur du serveur pour un fichier d'image absent (ERR-M11-06), sous sa forme de cle locale.
    private const string FileMissingErrorKey = "ERR_M11_06";

    private readonly ApiClient _api;

    public ImagesApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public Task<PatientImageListDto> GetGalleryAsync(int patientId, ImageType? type = null, int? toothNumber = null,
        DateOnly? fromDate = null, DateOnly? toDate = null, bool deleted = false, int page = 1, int pageSize = 60,
        CancellationToken cancellationToken = default)
    {
        // For example, patient 7 with tooth 36 and no other filter gives
        // "/api/patients/7/images?toothNumber=36&page=1&pageSize=60". Page and page size are
        // always appended, so the query is never empty.
        var route = new StringBuilder(PatientImagesRoute(patientId));
        var separator = '?';
        Append(route, ref separator, "type", type?.ToString());
        Append(route, ref separator, "toothNumber", toothNumber?.ToString(CultureInfo.InvariantCulture));
        Append(route, ref separator, "from", fromDate?.ToString(DateFormat, CultureInfo.InvariantCulture));
        Append(route, ref separator, "to", toDate?.ToString(DateFormat, CultureInfo.InvariantCulture));
        // The deleted filter is written only when true. False leaves the pair out instead of
        // sending deleted=false.
        Append(route, ref separator, "deleted", deleted ? "true" : null);
        Append(route, ref separator, "page", page.ToString(CultureInfo.InvariantCulture));
        Append(route, ref separator, "pageSize", pageSize.ToString(CultureInfo.InvariantCulture));
        return _api.GetAsync<PatientImageListDto>(route.ToString(), cancellationToken);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ImagingConsultationOptionDto>> GetConsultationOptionsAsync(int patientId,
        CancellationToken cancellationToken = default)
        => _api.GetAsync<IReadOnlyList<ImagingConsultationOptionDto>>(
            PatientImagesRoute(patientId) + "/consultations", cancellationToken);

    /// <inheritdoc />
    public Task<ImportPatientImageResultDto> ImportAsync(int patientId, Stream content, ImportPatientImageRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(request);

        // Le fichier part brut dans le corps ; ses metadonnees voyagent dans la requete.
        var route = new StringBuilder(PatientImagesRoute(patientId));
        var separator = '?';
        // Type and capturedDate are always present, so the query has at least two pairs even when
        // every optional field is null.
        Append(route, ref separator, "type", request.Type.ToString());
        Append(route, ref separator, "capturedDate", request.CapturedDate.ToString(DateFormat, CultureInfo.InvariantCulture));
        Append(route, ref separator, "toothNumber", request.ToothNumber?.ToString(CultureInfo.InvariantCulture));
        Append(route, ref separator, "consultationId", request.ConsultationId?.ToString(CultureInfo.InvariantCulture));
        // Blank or whitespace-only notes are left out. Any other text is sent escaped, so "a b"
        // becomes notes=a%20b.
        Append(route, ref separator, "notes", string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes);
        return _api.PostFileStreamAsync<ImportPatientImageResultDto>(route.ToString(), content, cancellationToken);
    }

    /// <inheritdoc />
    public Task<byte[]> GetThumbnailAsync(int imageId, bool deleted = false, CancellationToken cancellationToken = default)
        => GetFileAsync(ImageRoute(imageId) + "/thumbnail", deleted, cancellationToken);

    /// <inheritdoc />
    public Task<byte[]> GetOriginalAsync(int imageId, bool deleted = false, CancellationToken cancellationToken = default)
        => GetFileAsync(ImageRoute(imageId) + "/content", deleted, cancellationToken);

    /// <inheritdoc />
    public Task<PatientImageRowDto> UpdateAsync(int imageId, UpdatePatientImageRequest request,
        CancellationToken cancellationToken = default)
        => _api.PutAsync<UpdatePatientImageRequest, PatientImageRowDto>(ImageRoute(imageId), request, cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(int imageId, CancellationToken cancellationToken = default)
        => _api.DeleteAsync(ImageRoute(imageId), cancellationToken);

    /// <inheritdoc />
    public Task<PatientImageRowDto> RestoreAsync(int imageId, CancellationToken cancellationToken = default)
        => _api.PostAsync<PatientImageRowDto>(ImageRoute(imageId) + "/restore", cancellationToken);

    private async Task<byte[]> GetFileAsync(string route, bool deleted, CancellationToken cancellationToken)
    {
        // Thumbnail and content routes carry no query of their own, so the flag can start with
        // '?'. For example, image 12 with deleted set gives "/api/images/12/content?deleted=true".
        var bytes = await _api.GetFileOrNullAsync(deleted ? route + "?deleted=true" : route, cancellationToken)
            .ConfigureAwait(false);
        // A null result becomes an ApiException with status 404 and the local key, so callers
        // catch an exception instead of checking for null.
        return bytes ?? throw new ApiException(404, FileMissingErrorKey);
    }

    /// <summary>
    /// Both route helpers format ids through string.Create with the invariant culture: patient 7
    /// gives "/api/patients/7/images" and image 12 gives "/api/images/12".
    /// </summary>
    private static string PatientImagesRoute(int patientId)
        => string.Create(CultureInfo.InvariantCulture, $"/api/patients/{patientId}/images");

    private static string ImageRoute(int imageId)
        => string.Create(CultureInfo.InvariantCulture, $"{ImagesRoute}/{imageId}");

    /// <summary>
    /// The separator is passed by ref so each call updates the caller's copy. A null value writes
    /// nothing and leaves the separator unchanged, while an empty string still writes "name=".
    /// Uri.EscapeDataString encodes '&amp;', '=' and spaces, so a value cannot split the query into
    /// extra pairs.
    /// </summary>
    private static void Append(StringBuilder route, ref char separator, string name, string? value)
    {
        if (value is null)
        {
            return;
        }

        route.Append(separator).Append(name).Append('=').Append(Uri.EscapeDataString(value));
        separator = '&';
    }
}
