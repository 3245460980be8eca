/*
 * Immutable records that carry prescription template lines and summary rows, holding data only
 * with no checks.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record PrescriptionTemplateLineDto(
    int Id,
    int? MedicationId,
    string? MedicationCommercialName,
    string? MedicationInn,
    string? MedicationForm,
    string? MedicationStrength,
    string? FreeText,
    string Dosage,
    int? DurationDays,
    int DisplayOrder);

/// <summary>
/// LineCount is supplied by the caller and is not computed here.
/// </summary>
public sealed record PrescriptionTemplateListItemDto(
    int Id,
    string Name,
    int LineCount);
