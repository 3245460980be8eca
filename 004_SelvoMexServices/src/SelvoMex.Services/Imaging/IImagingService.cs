using SelvoMex.Domain.Contracts.Imaging;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Public facade for M11 — patient imaging: gallery, import, file access,
/// metadata edits and soft delete / restore. One instance per request scope.
/// </summary>
public interface IImagingService
{
	/// <summary>Paged gallery of a patient's images, narrowed by <paramref name="filter"/>.</summary>
	Task<ImagingOperationResult<PatientImageListDto>> GetGalleryAsync(
		int patientId,
		PatientImageFilter filter,
		int page,
		int pageSize,
		CancellationToken cancellationToken = default);

	/// <summary>Consultations of the patient an image can be attached to.</summary>
	Task<ImagingOperationResult<IReadOnlyList<ImagingConsultationOptionDto>>> GetConsultationOptionsAsync(
		int patientId,
		CancellationToken cancellationToken = default);

	/// <summary>Import one image for a patient from the given stream.</summary>
	Task<ImagingOperationResult<ImportPatientImageResultDto>> ImportAsync(
		int patientId,
		Stream content,
		ImportPatientImageRequest request,
		ImagingActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Open the original file of an image.</summary>
	Task<ImagingOperationResult<PatientImageFileDto>> OpenOriginalAsync(
		int imageId,
		bool includeDeleted,
		CancellationToken cancellationToken = default);

	/// <summary>Open the thumbnail of an image.</summary>
	Task<ImagingOperationResult<PatientImageFileDto>> OpenThumbnailAsync(
		int imageId,
		bool includeDeleted,
		CancellationToken cancellationToken = default);

	/// <summary>Update the metadata of an image.</summary>
	Task<ImagingOperationResult<PatientImageRowDto>> UpdateAsync(
		int imageId,
		UpdatePatientImageRequest request,
		ImagingActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Logical delete of an image.</summary>
	Task<ImagingOperationResult> DeleteAsync(
		int imageId,
		ImagingActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Restore a logically deleted image.</summary>
	Task<ImagingOperationResult<PatientImageRowDto>> RestoreAsync(
		int imageId,
		ImagingActionContext context,
		CancellationToken cancellationToken = default);
}

/// <summary>
/// Result of an image write (<see cref="IImageProcessor"/>).
/// </summary>
public enum ImageWriteStatus
{
	/// <summary>Original bytes written and thumbnail seeded.</summary>
	Written = 1,

	/// <summary>Magic-byte check refused the upload (ERR-M11-01).</summary>
	UnsupportedFormat = 2,

	/// <summary>Stream exceeded the byte limit (ERR-M11-02).</summary>
	TooLarge = 3,

	/// <summary>The request stream carried no bytes at all.</summary>
	Empty = 4
}
