namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Ligne de resultat de recherche dans le referentiel medicaments (US-M04-001).</summary>
public sealed record MedicationRow(
    int Id,
    string CommercialName,
    string Inn,
    string Form,
    string? Strength,
    string AllergyFamilyText,
    bool IsCustom,
    bool IsActive);
