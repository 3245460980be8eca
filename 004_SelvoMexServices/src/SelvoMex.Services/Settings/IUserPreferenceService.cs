/*
 * Declares reading and saving preferences for one user id; both calls return the
 * UserPreferencesDto directly, with no result wrapper.
 */
using SelvoMex.Domain.Contracts.Settings;

namespace SelvoMex.Services.Settings;

public interface IUserPreferenceService
{
    Task<UserPreferencesDto> GetAsync(int userId, CancellationToken cancellationToken = default);

    Task<UserPreferencesDto> SaveAsync(
        int userId,
        SaveUserPreferencesRequest request,
        CancellationToken cancellationToken = default);
}
