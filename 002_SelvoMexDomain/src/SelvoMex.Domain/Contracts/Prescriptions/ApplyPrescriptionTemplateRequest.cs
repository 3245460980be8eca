/*
 * Immutable request record that carries only the target patient's id.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record ApplyPrescriptionTemplateRequest(int PatientId);
