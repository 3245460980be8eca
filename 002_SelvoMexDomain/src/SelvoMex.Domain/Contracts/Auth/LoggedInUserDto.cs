using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Auth;

/// <summary>
/// Represents the authenticated user's session data exposed to the presentation layer.
/// <para>
/// Security Invariant: It is intentionally decoupled from
/// the stored password hash to prevent raw credentials from ever leaking into the ViewModels.
/// </para>
/// </summary>
public sealed record LoggedInUserDto(
    int Id, 
    string Username, 
    string FullName, 
    UserRole Role,
    bool ForcePasswordChange,
    Language PreferredLanguage,
    Theme PreferredTheme = Theme.Light);
