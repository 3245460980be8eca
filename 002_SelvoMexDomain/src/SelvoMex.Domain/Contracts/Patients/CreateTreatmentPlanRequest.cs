namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>Requête de création d'un plan de traitement.</summary>
public sealed record CreateTreatmentPlanRequest(string Label);
