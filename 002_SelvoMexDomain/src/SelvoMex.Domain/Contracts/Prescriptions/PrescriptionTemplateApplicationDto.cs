/*
 * Immutable bundle of a template's id, name, template lines and alerts together.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record PrescriptionTemplateApplicationDto(
    int PrescriptionTemplateId,
    string Name,
    IReadOnlyList<PrescriptionTemplateLineDto> Lines,
    PrescriptionAlertsDto Alerts);
