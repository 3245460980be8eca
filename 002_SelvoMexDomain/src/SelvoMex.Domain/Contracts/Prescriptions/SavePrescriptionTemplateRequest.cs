/*
 * Request record holding a template name and its prescription lines, unchecked here.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record SavePrescriptionTemplateRequest(
    string Name,
    IReadOnlyList<PrescriptionLineRequest> Lines);
