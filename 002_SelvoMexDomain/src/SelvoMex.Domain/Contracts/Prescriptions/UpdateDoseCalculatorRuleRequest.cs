/*
 * Immutable request record carrying dose calculator rule values; if omitted, the trailing
 * parameters default to no daily cap, no notes, and active.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record UpdateDoseCalculatorRuleRequest(
    decimal ConcentrationMgPerMl,
    decimal MinWeightKg,
    decimal MaxWeightKg,
    decimal MgPerKgPerDayMin,
    decimal MgPerKgPerDayMax,
    int DosesPerDay,
    decimal? MaxMgPerDay = null,
    string? Notes = null,
    bool IsActive = true);
