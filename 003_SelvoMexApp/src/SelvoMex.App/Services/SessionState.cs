using SelvoMex.Domain.Contracts.Auth;

namespace SelvoMex.App.Services;

/// <summary>État d'une session ouverte, tel que <see cref="SessionService"/> le garde et l'enregistre.</summary>
public sealed record SessionState(
    string Token,
    LoggedInUserDto User,
    IReadOnlyList<PermissionDto> Permissions,
    DateTime LoginAtLocal,
    DateTime? LockedAtLocal);
