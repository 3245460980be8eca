using SelvoMex.Domain.Contracts.Dashboard;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// The cockpit: today's facts gathered into one call so the timeline, collected totals and
/// inbox load together.
/// </summary>
public interface IDashboardApiClient
{
    /// <summary>Today's counts, timeline, work inbox and balance rollup.</summary>
    Task<DashboardDto> GetDashboardAsync(CancellationToken cancellationToken = default);
}
