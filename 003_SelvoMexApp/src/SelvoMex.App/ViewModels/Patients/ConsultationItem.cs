/*
 * Immutable records hold preformatted text for consultations and medical history entries, along
 * with value-and-label pairs for dental acts, genders and medical history types.
 */
namespace SelvoMex.App.ViewModels.Patients;
public sealed record ConsultationItem(
    int Id, string DateText, string PractitionerName,
    string ReasonText, string CausalToothText, string ActsText,
    string ObservationText, string TotalText);

public sealed record MedicalHistoryItem(
    int Id, string TypeText, string Label, bool IsCritical,
    string NotesText, string CreatedAtText, string AlertText);

public sealed record DentalActOption(int Id, string Code, string Label, decimal PriceDa);

public sealed record GenderOption(SelvoMex.Domain.Enums.Gender Value, string Label);

/// <summary>
/// This record keeps its own flag next to each type's label, separate from the IsCritical value
/// stored on every MedicalHistoryItem.
/// </summary>
public sealed record MedicalHistoryTypeOption(
    SelvoMex.Domain.Enums.MedicalHistoryType Value,
    string Label,
    bool IsCriticalByDefault);
