/*
 * Reads and updates a user's preferred language and theme on their user record. GetAsync projects
 * both values without tracking. SaveAsync loads the tracked user and writes only when either value
 * differs, stamping the update time and the same user as updater. Both methods return null when no
 * user has the given id.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Settings;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Settings;

/// <summary>
/// Project implementation of <see cref="IUserPreferenceService"/>: reads/writes the calling
/// user's own <c>PreferredLanguage</c>/<c>PreferredTheme</c> on <c>User</c>.
/// </summary>
public sealed class UserPreferenceService : IUserPreferenceService
{
    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;

    public UserPreferenceService(SelvoMexDbContext db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <inheritdoc />
    public Task<UserPreferencesDto?> GetAsync(int userId, CancellationToken cancellationToken = default) =>
        _db.Users
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new UserPreferencesDto(u.PreferredLanguage, u.PreferredTheme))
            .FirstOrDefaultAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<UserPreferencesDto?> SaveAsync(int userId, SaveUserPreferencesRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            // An unknown id yields null rather than an exception, matching GetAsync.
            return null;
        }

        // Repeating the stored values skips the write, so UpdatedAtUtc stays unchanged and no
        // SaveChangesAsync round trip occurs.
        if (user.PreferredLanguage != request.PreferredLanguage || user.PreferredTheme != request.PreferredTheme)
        {
            user.PreferredLanguage = request.PreferredLanguage;
            user.PreferredTheme = request.PreferredTheme;
            user.UpdatedAtUtc = _clock.UtcNow;
            // The edited user is also recorded as the one who made the change.
            user.UpdatedByUserId = userId;
            await _db.SaveChangesAsync(cancellationToken);
        }

        // Built from the entity, so the result matches the stored values whether or not a write
        // happened.
        return new UserPreferencesDto(user.PreferredLanguage, user.PreferredTheme);
    }
}
