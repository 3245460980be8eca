using SelvoMex.Domain.Enums;
namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Admin payload to update editable account attributes. Username and
/// password are intentionally excluded.
/// </summary>
public sealed record UpdateUserRequest(
    string FullName,
    UserRole Role,
    int? PractitionerId,
    Language PreferredLanguage,
    bool IsActive);
