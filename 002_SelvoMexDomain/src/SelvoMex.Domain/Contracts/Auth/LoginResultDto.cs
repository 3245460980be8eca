/*
 * Returns a token together with the logged-in user and their permission list.
 */
namespace SelvoMex.Domain.Contracts.Auth;

public sealed record LoginResultDto(
    string Token,
    LoggedInUserDto User,
    IReadOnlyList<PermissionDto> Permissions);
