using System.Net.Http;
using SelvoMex.Domain.Contracts.SystemApi;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints <c>/api/system</c> (ADR-0018) : santé, licence, réinitialisation.
/// Permet de préparer, tester et connecter un cabinet avant que la base soit déployée.
/// </summary>
public sealed class SystemApiClient : ISystemApiClient
{
    private const string HealthRoute = "/api/system/health";
    private const string LicenseRoute = "/api/system/license";
    private const string FreshStartRoute = "/api/system/fresh-start";
    private static readonly TimeSpan TestTimeout = TimeSpan.FromSeconds(3);
    private const string DemoAccessRoute = "/api/system/demo-access";
    private const string LicenseOnlineRoute = "/api/system/license/online";

    private readonly ApiClient _api;

    /// <summary>Crée le client.</summary>
    public SystemApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <inheritdoc />
    public Task<HealthDto> GetHealthAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<HealthDto>(HealthRoute, cancellationToken);

    /// <inheritdoc />
    public Task<DemoAccessDto> GetDemoAccessAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<DemoAccessDto>(DemoAccessRoute, cancellationToken);

    /// <summary>
    /// Contacte un cabinet mais renvoie <c>false</c> plutôt que de signaler une panne.
    /// C'est un test ponctuel d'une adresse encore peu sûre, utilisé au démarrage pour ouvrir la
    /// bonne page : nécessairement créé à la main et non via la fabrique, afin d'attendre avec un
    /// délai court.
    /// </summary>
    public async Task<bool> TestServerAsync(string baseAddress, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(baseAddress?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        using var probe = new HttpClient { BaseAddress = uri, Timeout = TestTimeout };
        try
        {
            using var response = await probe.GetAsync(HealthRoute, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or UriFormatException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public Task<LicenseStatusDto> GetLicenseAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<LicenseStatusDto>(LicenseRoute, cancellationToken);

    /// <inheritdoc />
    public Task<LicenseStatusDto> ActivateLicenseAsync(
        ActivateLicenseRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<ActivateLicenseRequest, LicenseStatusDto>(LicenseRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<LicenseStatusDto> ActivateLicenseOnlineAsync(
        ActivateOnlineRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<ActivateOnlineRequest, LicenseStatusDto>(LicenseOnlineRoute, request, cancellationToken);

    /// <inheritdoc />
    public Task<FreshStartPreview> GetFreshStartPreviewAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<FreshStartPreview>(FreshStartRoute, cancellationToken);

    /// <inheritdoc />
    public Task<FreshStartPreview> ExecuteFreshStartAsync(
        FreshStartRequest request,
        CancellationToken cancellationToken = default) =>
        _api.PostAsync<FreshStartRequest, FreshStartPreview>(FreshStartRoute, request, cancellationToken);
}
