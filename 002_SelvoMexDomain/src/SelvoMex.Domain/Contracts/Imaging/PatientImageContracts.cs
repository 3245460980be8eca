using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Imaging;

/// <summary>
/// One image in a list. IsDeleted and IsFileMissing are separate flags, so a row can describe a
/// deleted image or one whose file is absent.
/// </summary>
public sealed record PatientImageRowDto(
    int Id,
    int PatientId,
    ImageType Type,
    DateOnly CapturedDate,
    int? ToothNumber,
    int? ConsultationId,
    string? ConsultationLabel,
    int SizeBytes,
    string? Notes,
    bool HasThumbnail,
    bool IsFileMissing,
    bool IsDeleted,
    string? Sha256);

/// <summary>Paged slice of a patient's images plus the unpaged total, for pagination.</summary>
public sealed record PatientImageListDto(
    IReadOnlyList<PatientImageRowDto> Rows,
    int TotalCount);

/// <summary>Location, content type, hash and last-write time of a stored image file.</summary>
public sealed record PatientImageFileDto(
    string FullPath,
    string ContentType,
    string? Sha256,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// Only Type and CapturedDate are required; tooth, consultation and notes default to null.
/// </summary>
public sealed record ImportPatientImageRequest(
    ImageType Type,
    DateOnly CapturedDate,
    int? ToothNumber = null,
    int? ConsultationId = null,
    string? Notes = null);

/// <summary>
/// Same fields as ImportPatientImageRequest but a separate type, so editing one record leaves the
/// other unchanged.
/// </summary>
public sealed record UpdatePatientImageRequest(
    ImageType Type,
    DateOnly CapturedDate,
    int? ToothNumber = null,
    int? ConsultationId = null,
    string? Notes = null);
