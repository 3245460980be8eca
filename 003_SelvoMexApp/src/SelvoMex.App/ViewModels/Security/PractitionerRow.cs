using SelvoMex.Domain.Contracts.Security;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>
/// Ligne de la grille des praticiens (M16.US_055.05) : specialite, couleur, utilisateurs
/// rattaches et drapeau de desactivation.
/// </summary>
public sealed record PractitionerRow(
    PractitionerListItemDto Source,
    string FullName,
    string SpecialtyText,
    string ColorHex,
    string LinkedUsersText,
    bool CanDeactivate,
    bool IsActive);
