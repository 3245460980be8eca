/*
 * Immutable result of a weight-based dose calculation, linked to the rule it used through
 * DoseCalculatorRuleId.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

/// <summary>
/// HoursBetweenDoses and both selected per-dose values are nullable, so they may be absent.
/// </summary>
public sealed record DoseCalculationDto(
    int DoseCalculatorRuleId,
    decimal WeightKg,
    decimal MgPerDoseMin,
    decimal MgPerDoseMax,
    decimal MlPerDoseMin,
    decimal MlPerDoseMax,
    int DosesPerDay,
    int? HoursBetweenDoses,
    bool IsSingleValue,
    decimal MgPerKgPerDayMin,
    decimal MgPerKgPerDayMax,
    decimal? SelectedMlPerDose,
    decimal? SelectedMgPerDose,
    IReadOnlyList<string> Warnings);
