using SelvoMex.Domain.Contracts.Security;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>
/// Ligne de la grille des utilisateurs (M16.US_055.01 / AC-3) : colonnes deja formatees pour
/// l'affichage (libelle du role, praticien, derniere connexion), source conservee pour
/// l'edition et le drapeau de l'utilisatrice courante.
/// </summary>
public sealed record UserRow(
    UserListItemDto Source,
    string Username,
    string FullName,
    string RoleText,
    string PractitionerText,
    string LastLoginText,
    bool IsActive,
    bool ForcePasswordChange,
    bool IsCurrentUser);
