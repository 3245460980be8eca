using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Compte utilisateur de l'application (M16) : identifiants, rôle et préférences d'affichage.
/// </summary>
public class User
{
    public int Id { get; set; }

    /// <summary>Identifiant de connexion (comparé sans tenir compte de la casse).</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>Empreinte du mot de passe (jamais le mot de passe en clair).</summary>
    public string PasswordHash { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;
    public UserRole Role { get; set; }

    /// <summary>Praticien rattaché au compte ; <c>null</c> pour un compte sans activité clinique.</summary>
    public int? PractitionerId { get; set; }
    public Practitioner? Practitioner { get; set; }

    public Language PreferredLanguage { get; set; } = Language.Fr;
    public Theme PreferredTheme { get; set; } = Theme.Light;

    /// <summary>Impose un changement de mot de passe à la prochaine connexion.</summary>
    public bool ForcePasswordChange { get; set; }

    /// <summary>Compte autorisé à se connecter (désactivation sans suppression).</summary>
    public bool IsActive { get; set; } = true;

    public DateTime? LastLoginAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public int? UpdatedByUserId { get; set; }
}
