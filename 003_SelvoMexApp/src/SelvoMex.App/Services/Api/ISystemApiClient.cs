using SelvoMex.Domain.Contracts.SystemApi;

namespace SelvoMex.App.Services.Api;

/// <summary>Convenience client for backend health and destructive admin operations.</summary>
public interface ISystemApiClient
{
    /// <summary>Checks the basic API health endpoint.</summary>
    Task<HealthDto> GetHealthAsync(CancellationToken cancellationToken = default);

    /// <summary>Activates a paid license key on the LAN server itself (Attestation D3 online flow) and returns the refreshed status.</summary>
    Task<LicenseStatusDto> ActivateLicenseOnlineAsync(ActivateOnlineRequest request, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the active demo access, generating it on first contact (settings pages stay view-only while demo is active).</summary>
    Task<DemoAccessDto> GetDemoAccessAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Probes /health at <paramref name="baseAddress"/>. The address is taken verbatim — the old
    /// IPv4-only auto-completion silently corrupted IPv6 hosts (an IPv6 literal contains colons
    /// itself), which is exactly how the v0.3.1 LAN bug surfaced.
    /// </summary>
    Task<bool> TestServerAsync(string baseAddress, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the current stored license state.</summary>
    Task<LicenseStatusDto> GetLicenseAsync(CancellationToken cancellationToken = default);

    /// <summary>Activates an offline license key.</summary>
    Task<LicenseStatusDto> ActivateLicenseAsync(ActivateLicenseRequest request, CancellationToken cancellationToken = default);

    /// <summary>Retrieves the deletion dry-run counts.</summary>
    Task<FreshStartPreview> GetFreshStartPreviewAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs the fresh-start deletion.</summary>
    Task<FreshStartPreview> ExecuteFreshStartAsync(FreshStartRequest request, CancellationToken cancellationToken = default);
}
