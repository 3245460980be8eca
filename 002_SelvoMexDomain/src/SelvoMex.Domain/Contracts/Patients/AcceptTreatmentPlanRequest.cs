namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Body when flipping a plan from proposed to accepted.
/// </summary>
public sealed record AcceptTreatmentPlanRequest(DateTime? ConsentAtUtc);
