/*
 * Immutable dosing rule for one drug and route, giving a weight band, a daily mg-per-kg range, a
 * concentration and an optional daily mg cap.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record DoseCalculatorRuleDto(
    int Id,
    string Inn,
    AdministrationRoute Route,
    string ConcentrationLabel,
    decimal ConcentrationMgPerMl,
    decimal MinWeightKg,
    decimal MaxWeightKg,
    decimal MgPerKgPerDayMin,
    decimal MgPerKgPerDayMax,
    int DosesPerDay,
    decimal? MaxMgPerDay,
    string? Notes,
    bool IsActive);
