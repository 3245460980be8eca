using SelvoMex.Domain.Contracts.Auth;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Access to authentication: the session-opening workflow whose session token authorizes
/// subsequent calls.
/// </summary>
public interface IAuthApiClient
{
    /// <summary>Opens a session with the given credentials.</summary>
    Task<LoginResultDto> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);

    /// <summary>Closes the session.</summary>
    Task LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>Changes the operator's own password.</summary>
    Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default);
}
