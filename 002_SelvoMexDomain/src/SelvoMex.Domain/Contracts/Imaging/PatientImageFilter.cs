using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Imaging;

/// <summary>
/// Optional filters for listing a patient's images.
/// </summary>
public sealed record PatientImageFilter(
    ImageType? Type = null,
    int? ToothNumber = null,
    DateOnly? From = null,
    DateOnly? To = null,
    bool Deleted = false);
