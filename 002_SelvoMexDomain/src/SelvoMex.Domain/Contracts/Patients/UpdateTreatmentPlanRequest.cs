using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>Updates a treatment plan's label and, optionally, its status.</summary>
public sealed record UpdateTreatmentPlanRequest(string Label, TreatmentPlanStatus? Status = null);
