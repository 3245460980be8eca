/*
 * Immutable template with its lines and UTC timestamps; UpdatedAtUtc may be null.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record PrescriptionTemplateDto(
    int Id,
    string Name,
    IReadOnlyList<PrescriptionTemplateLineDto> Lines,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc);
