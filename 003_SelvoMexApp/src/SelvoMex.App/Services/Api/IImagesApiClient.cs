using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client de l'API d'imagerie du patient - galerie paginée, import, miniature, correction des
/// métadonnées, suppression et restauration. Les appels lèvent <see cref="Exceptions.ApiException"/>.
/// </summary>
public interface IImagesApiClient
{
    /// <summary>
    /// Galerie paginée des images du patient - les miniatures se récupèrent chacune via
    /// <see cref="GetThumbnailAsync"/>.
    /// </summary>
    Task<PatientImageListDto> GetGalleryAsync(int patientId, ImageType? type = null, int? toothNumber = null,
        DateOnly? fromDate = null, DateOnly? toDate = null, bool deleted = false, int page = 1, int pageSize = 60,
        CancellationToken cancellationToken = default);

    /// <summary>Les consultations du patient auxquelles rattacher une image.</summary>
    Task<IReadOnlyList<ImagingConsultationOptionDto>> GetConsultationOptionsAsync(int patientId,
        CancellationToken cancellationToken = default);

    /// <summary>Importe une image (contenu et métadonnées).</summary>
    Task<ImportPatientImageResultDto> ImportAsync(int patientId, Stream content, ImportPatientImageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Récupère la miniature d'une image (octets bruts).</summary>
    Task<byte[]> GetThumbnailAsync(int imageId, bool deleted = false, CancellationToken cancellationToken = default);

    /// <summary>Récupère l'original d'une image (octets bruts).</summary>
    Task<byte[]> GetOriginalAsync(int imageId, bool deleted = false, CancellationToken cancellationToken = default);

    /// <summary>Corrige les métadonnées d'une image importée.</summary>
    Task<PatientImageRowDto> UpdateAsync(int imageId, UpdatePatientImageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Supprime une image.</summary>
    Task DeleteAsync(int imageId, CancellationToken cancellationToken = default);

    /// <summary>Restaure une image supprimée.</summary>
    Task<PatientImageRowDto> RestoreAsync(int imageId, CancellationToken cancellationToken = default);
}
