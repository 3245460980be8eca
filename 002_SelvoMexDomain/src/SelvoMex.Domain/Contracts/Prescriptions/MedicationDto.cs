/*
 * Immutable record holding one medication's descriptive fields, with flags for custom, active and
 * dose-calculator-rule status.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record MedicationDto(
    int Id,
    string CommercialName,
    string Inn,
    string Form,
    string Strength,
    string Packaging,
    string AllergyFamily,
    bool IsCustom,
    bool IsActive,
    bool HasDoseCalculatorRule
);
