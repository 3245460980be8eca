using SelvoMex.Domain.Contracts.Auth;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Accès aux routes d'authentification et de compte exposées par l'API.
/// Chacune de ces opérations peut répondre par la décision métier lors d'un passage normal par HTTP, puis des codes d'état du protocole (RF-1, RF-17).
/// </summary>
public sealed class AuthApiClient : IAuthApiClient
{
    private readonly ApiClient _api;

    public AuthApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<LoginResultDto> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<LoginRequest, LoginResultDto>("/api/auth/login", request, cancellationToken);
    }

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // This posts with no body, and a success has nothing to read. The Bearer header is still
        // attached if the session holds a token.
        return _api.PostAsync("/api/auth/logout", cancellationToken);
    }

    public Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        // The request is serialized as the JSON body. Failures arrive as ApiException, as with any
        // other call.
        return _api.PostAsync("/api/auth/change-password", request, cancellationToken);
    }
}
