/*
 * Fetches the dashboard summary with one GET to /api/dashboard through the shared ApiClient, which
 * the constructor receives and the class keeps as its only state.
 */
using SelvoMex.Domain.Contracts.Dashboard;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client of the dashboard summary.
/// </summary>
public sealed class DashboardApiClient : IDashboardApiClient
{
    private readonly ApiClient _api;

    public DashboardApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<DashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default)
    {
        return _api.GetAsync<DashboardDto>("/api/dashboard", cancellationToken);
    }
}
