using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Contracts.Common;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client of the backups and restore surface: the recent backup attempts, the on-demand backup
/// trigger, and the restore board (list → validate → restore). Every call rides the shared
/// ApiClient.
/// </summary>
public sealed class BackupsApiClient : IBackupsApiClient
{
    /// <summary>
    /// History and the on-demand trigger share this route: a GET lists backup attempts and a POST
    /// starts a new one.
    /// </summary>
    private const string BackupsRoute = "/api/backups";

    private readonly ApiClient _api;

    public BackupsApiClient(ApiClient api)
    {
        _api = api;
    }

    public async Task<IReadOnlyList<BackupDto>> GetHistoryAsync(
        CancellationToken cancellationToken = default)
    {
        // The result is read as a concrete List and returned through the read-only interface that
        // List implements.
        var result = await _api.GetAsync<List<BackupDto>>(BackupsRoute, cancellationToken);
        return result;
    }

    public Task<BackupDto> TriggerBackupAsync(CancellationToken cancellationToken = default)
    {
        // The on-demand trigger carries no body.
        return _api.PostAsync<object, BackupDto>(BackupsRoute, body: null, cancellationToken);
    }

    public Task<IReadOnlyList<RestoreCandidateDto>> ListRestoreCandidatesAsync(
        CancellationToken cancellationToken = default)
    {
        // The result is read directly as the read-only interface, unlike the history call above.
        return _api.GetAsync<IReadOnlyList<RestoreCandidateDto>>("/api/restore/candidates",
            cancellationToken);
    }

    public Task<RestoreValidationDto> ValidateRestoreAsync(ValidateRestoreRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<ValidateRestoreRequest, RestoreValidationDto>(
            "/api/restore/validate", request, cancellationToken);
    }

    /// <summary>
    /// On the restore board this call comes after ValidateRestoreAsync, but nothing in this client
    /// enforces that order.
    /// </summary>
    public Task<RestoreReportDto> RestoreAsync(RestoreRequest request,
        CancellationToken cancellationToken = default)
    {
        return _api.PostAsync<RestoreRequest, RestoreReportDto>("/api/restore", request,
            cancellationToken);
    }
}
