using SelvoMex.Domain.Enums;
namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Admin payload to provision a login account. Password is plaintext at
/// this boundary.
/// </summary>
public sealed record CreateUserRequest(
    string Username,
    string FullName,
    UserRole Role,
    int? PractitionerId,
    Language PreferredLanguage,
    string Password,
    bool ForcePasswordChange);
