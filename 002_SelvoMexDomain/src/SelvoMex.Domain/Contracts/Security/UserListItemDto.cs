using SelvoMex.Domain.Enums;
namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Compact row for the admin users list. Role and PreferredLanguage are
/// projected as enums so the client localises them consistently with the
/// rest of the UI.
/// </summary>
public sealed record UserListItemDto(
    int Id,
    string Username,
    string FullName,
    UserRole Role,
    int? PractitionerId,
    string? PractitionerName,
    Language PreferredLanguage,
    bool ForcePasswordChange,
    DateTime? LastLoginAtUtc,
    bool IsActive);
