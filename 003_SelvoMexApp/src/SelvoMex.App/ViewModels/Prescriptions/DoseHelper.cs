using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Result of a dose calculation — the dose text plus the patient weight it was based on.
/// </summary>
public sealed record DoseCalculationResult(string Dosage, decimal WeightKg);
