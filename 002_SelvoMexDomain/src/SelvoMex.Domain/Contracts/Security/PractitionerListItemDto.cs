namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Reference row for pickers: the practitioners admin can pick from when
/// linking an account. <see cref="LinkedUserCount"/> lets the UI warn the
/// admin if a practitioner already has several accounts attached.
/// </summary>
public sealed record PractitionerListItemDto(
    int Id,
    string FullName,
    string? Specialty,
    string? ColorHex,
    int LinkedUserCount,
    bool IsActive);
