/*
 * Manages user accounts and practitioners. Create and update calls first run shared validation
 * (full name, practitioner link), then check their own rules, write the entity, add an audit entry
 * through Audit and save. When a change must end existing logins, sessionStore revokes them only
 * after the save succeeds. Creation saves twice so that the new Id exists before the audit entry
 * records it. Results carry a status and, when Invalid, an error code plus the name of the field
 * at fault.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

/// <summary>
/// Comptes et praticiens (M16). Un compte praticien est lié à un praticien ; le dernier
/// administrateur actif ne se rétrograde ni ne se désactive, et personne ne se rétrograde
/// soi-même. Chaque modification laisse une trace dans le journal d'audit.
/// </summary>
public sealed partial class UserService(
    SelvoMexDbContext db, IClock clock, IPasswordHasher passwordHasher, ISessionStore sessionStore) : IUserService
{
    /// <summary>
    /// Temporary passwords draw from 23 letters and 8 digits. Look-alike characters such as i, l,
    /// o, 0 and 1 are left out, for 31 symbols in all.
    /// </summary>
    private const int TemporaryPasswordLength = 10;
    private const string TemporaryPasswordLetters = "abcdefghjkmnpqrstuvwxyz";
    private const string TemporaryPasswordDigits = "23456789";

    /// <inheritdoc />
    public async Task<IReadOnlyList<UserListItemDto>> ListUsersAsync(
        UserActionContext context, string? search = null, CancellationToken cancellationToken = default)
    {
        var users = db.Users.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Case-insensitive substring search on username or full name. Spaces around the search
            // text are dropped.
            var pattern = "%" + search.Trim() + "%";
            users = users.Where(u => EF.Functions.ILike(u.Username, pattern) || EF.Functions.ILike(u.FullName, pattern));
        }

        return await users
            .OrderBy(u => u.Username)
            .Select(u => new UserListItemDto(
                u.Id, u.Username, u.FullName, u.Role, u.PractitionerId,
                u.Practitioner != null ? u.Practitioner.FullName : null,
                u.PreferredLanguage, u.ForcePasswordChange, u.LastLoginAtUtc, u.IsActive))
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<UserOperationResult<UserListItemDto>> CreateUserAsync(
        CreateUserRequest request, UserActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Username))
        {
            // Username is checked here because ValidateAccountAsync covers only the fields shared
            // with updates.
            return Invalid<UserListItemDto>(UserErrorCodes.RequiredField, nameof(request.Username));
        }

        var invalid = await ValidateAccountAsync(request.FullName, request.Role, request.PractitionerId, cancellationToken);
        if (invalid is not null)
        {
            return Invalid<UserListItemDto>(invalid.ErrorCode!, invalid.Field);
        }

        if (!PasswordPolicy.IsSatisfiedBy(request.Password))
        {
            return Invalid<UserListItemDto>(UserErrorCodes.PasswordPolicy, nameof(request.Password));
        }

        // Uniqueness ignores case. ' Admin' is trimmed to 'Admin', lowered to 'admin', and refused
        // if 'ADMIN' already exists. The trimmed form keeps its original casing when stored.
        var username = request.Username.Trim();
        var lowered = username.ToLowerInvariant();
        if (await db.Users.AnyAsync(u => u.Username.ToLower() == lowered, cancellationToken))
        {
            return Invalid<UserListItemDto>(UserErrorCodes.UsernameTaken, nameof(request.Username));
        }

        var user = new User
        {
            Username = username,
            PasswordHash = passwordHasher.Hash(request.Password),
            FullName = request.FullName.Trim(),
            Role = request.Role,
            PractitionerId = request.PractitionerId,
            PreferredLanguage = request.PreferredLanguage,
            ForcePasswordChange = request.ForcePasswordChange,
            IsActive = true,
            CreatedAtUtc = clock.UtcNow,
        };
        db.Users.Add(user);
        // The first save assigns user.Id, which the audit entry needs. The second save writes that
        // entry.
        await db.SaveChangesAsync(cancellationToken);
        Audit(nameof(User), user.Id, "UserCreated", context);
        await db.SaveChangesAsync(cancellationToken);
        // The returned DTO is read back from the database so that it includes the linked
        // practitioner's name.
        return new(UserOperationStatus.Success, await GetUserAsync(user.Id, cancellationToken));
    }

    /// <inheritdoc />
    public async Task<UserOperationResult<UserListItemDto>> UpdateUserAsync(
        int userId, UpdateUserRequest request, UserActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Loaded without AsNoTracking, so SaveChangesAsync picks up the assignments made below.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            return new(UserOperationStatus.NotFound);
        }

        var invalid = await ValidateAccountAsync(request.FullName, request.Role, request.PractitionerId, cancellationToken);
        if (invalid is not null)
        {
            return Invalid<UserListItemDto>(invalid.ErrorCode!, invalid.Field);
        }

        // True only when an active admin would stop being an active admin, through a role change,
        // deactivation or both. An inactive admin or a non-admin never counts.
        bool losesAdmin = user.Role == UserRole.Admin && user.IsActive && (request.Role != UserRole.Admin || !request.IsActive);
        // The acting user cannot demote or deactivate their own admin account, even when other
        // admins exist.
        if (losesAdmin && userId == context.UserId)
        {
            return Invalid<UserListItemDto>(UserErrorCodes.SelfDemotion, nameof(request.Role));
        }

        // Refused when no other active admin would remain, so this update cannot remove the last
        // active admin.
        if (losesAdmin && !await db.Users.AnyAsync(u => u.Id != userId && u.Role == UserRole.Admin && u.IsActive, cancellationToken))
        {
            return Invalid<UserListItemDto>(UserErrorCodes.LastActiveAdmin, nameof(request.Role));
        }

        // && binds tighter than ||. Sessions end when the account is deactivated or when its role
        // changes in either direction, so no existing session continues under the previous role or
        // after deactivation.
        bool revokeSessions = user.IsActive && !request.IsActive || user.Role != request.Role;
        user.FullName = request.FullName.Trim();
        user.Role = request.Role;
        user.PractitionerId = request.PractitionerId;
        user.PreferredLanguage = request.PreferredLanguage;
        user.IsActive = request.IsActive;
        user.UpdatedAtUtc = clock.UtcNow;
        user.UpdatedByUserId = context.UserId;
        // The audit entry goes into the same save as the user changes, because the Id is already
        // known.
        Audit(nameof(User), user.Id, "UserUpdated", context);
        await db.SaveChangesAsync(cancellationToken);
        if (revokeSessions)
        {
            // Revoked after the save, so sessions are dropped only once the change is stored.
            sessionStore.RevokeAllForUser(user.Id);
        }

        return new(UserOperationStatus.Success, await GetUserAsync(user.Id, cancellationToken));
    }

    /// <inheritdoc />
    public async Task<UserOperationResult<PasswordResetDto>> ResetPasswordAsync(
        int userId, UserActionContext context, CancellationToken cancellationToken = default)
    {
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
        {
            return new(UserOperationStatus.NotFound);
        }

        // Only the hash is stored, and the plain temporary password is returned once to the
        // caller. ForcePasswordChange requires the user to replace it, and existing sessions are
        // revoked after the save.
        var temporary = NewTemporaryPassword();
        user.PasswordHash = passwordHasher.Hash(temporary);
        user.ForcePasswordChange = true;
        user.UpdatedAtUtc = clock.UtcNow;
        user.UpdatedByUserId = context.UserId;
        Audit(nameof(User), user.Id, "PasswordReset", context);
        await db.SaveChangesAsync(cancellationToken);
        sessionStore.RevokeAllForUser(user.Id);
        return new(UserOperationStatus.Success, new PasswordResetDto(temporary));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PractitionerListItemDto>> ListPractitionersAsync(
        UserActionContext context, CancellationToken cancellationToken = default) =>
        await db.Practitioners.AsNoTracking()
            .OrderBy(p => p.FullName)
            .Select(p => new PractitionerListItemDto(
                p.Id, p.FullName, p.Specialty, p.ColorHex, db.Users.Count(u => u.PractitionerId == p.Id), p.IsActive))
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<UserOperationResult<PractitionerListItemDto>> CreatePractitionerAsync(
        SavePractitionerRequest request, UserActionContext context, CancellationToken cancellationToken = default) =>
        SavePractitionerAsync(null, request, context, cancellationToken);

    /// <inheritdoc />
    public Task<UserOperationResult<PractitionerListItemDto>> UpdatePractitionerAsync(
        int practitionerId, SavePractitionerRequest request, UserActionContext context, CancellationToken cancellationToken = default) =>
        SavePractitionerAsync(practitionerId, request, context, cancellationToken);

    /// <summary>
    /// Shared by create (practitionerId null) and update. On update, a missing id yields NotFound,
    /// but only after the name and colour pass validation. ColorHex must be '#' plus six hex digits
    /// and is stored in upper case: '#a1b2c3' becomes '#A1B2C3'.
    /// </summary>
    private async Task<UserOperationResult<PractitionerListItemDto>> SavePractitionerAsync(
        int? practitionerId, SavePractitionerRequest request, UserActionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.FullName))
        {
            return Invalid<PractitionerListItemDto>(UserErrorCodes.RequiredField, nameof(request.FullName));
        }

        if (request.ColorHex is null || !ColorPattern().IsMatch(request.ColorHex))
        {
            return Invalid<PractitionerListItemDto>(UserErrorCodes.ColorInvalid, nameof(request.ColorHex));
        }

        Practitioner? practitioner;
        if (practitionerId is { } id)
        {
            practitioner = await db.Practitioners.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
            if (practitioner is null)
            {
                return new(UserOperationStatus.NotFound);
            }

            // Un praticien ne se désactive pas tant qu'un compte actif lui est lié.
            if (practitioner.IsActive && !request.IsActive
                && await db.Users.AnyAsync(u => u.PractitionerId == id && u.IsActive, cancellationToken))
            {
                return Invalid<PractitionerListItemDto>(UserErrorCodes.PractitionerInUse, nameof(request.IsActive));
            }
        }
        else
        {
            // A new practitioner is added to the context here and gets its values below. The first
            // save assigns the Id for the audit entry.
            practitioner = new Practitioner { CreatedAtUtc = clock.UtcNow };
            db.Practitioners.Add(practitioner);
        }

        practitioner.FullName = request.FullName.Trim();
        // A blank specialty is stored as null.
        practitioner.Specialty = string.IsNullOrWhiteSpace(request.Specialty) ? null : request.Specialty.Trim();
        practitioner.ColorHex = request.ColorHex.ToUpperInvariant();
        practitioner.IsActive = request.IsActive;
        await db.SaveChangesAsync(cancellationToken);
        Audit(nameof(Practitioner), practitioner.Id, practitionerId is null ? "PractitionerCreated" : "PractitionerUpdated", context);
        await db.SaveChangesAsync(cancellationToken);

        // Counts every linked account, active or not, for the returned row.
        int linked = await db.Users.CountAsync(u => u.PractitionerId == practitioner.Id, cancellationToken);
        return new(UserOperationStatus.Success, new PractitionerListItemDto(
            practitioner.Id, practitioner.FullName, practitioner.Specialty, practitioner.ColorHex, linked, practitioner.IsActive));
    }

    /// <summary>
    /// Returns null when valid. A Doctor must reference an existing practitioner. Any other role
    /// may have none, but an id that is given must exist. Both failures report PractitionerRequired
    /// on PractitionerId.
    /// </summary>
    private async Task<UserOperationResult?> ValidateAccountAsync(
        string? fullName, UserRole role, int? practitionerId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return new(UserOperationStatus.Invalid, UserErrorCodes.RequiredField, "FullName");
        }

        bool practitionerExists = practitionerId is { } id && await db.Practitioners.AnyAsync(p => p.Id == id, cancellationToken);
        if (role == UserRole.Doctor ? !practitionerExists : practitionerId is not null && !practitionerExists)
        {
            return new(UserOperationStatus.Invalid, UserErrorCodes.PractitionerRequired, "PractitionerId");
        }

        return null;
    }

    private Task<UserListItemDto> GetUserAsync(int userId, CancellationToken cancellationToken) =>
        db.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new UserListItemDto(
                u.Id, u.Username, u.FullName, u.Role, u.PractitionerId,
                u.Practitioner != null ? u.Practitioner.FullName : null,
                u.PreferredLanguage, u.ForcePasswordChange, u.LastLoginAtUtc, u.IsActive))
            .SingleAsync(cancellationToken);

    private static UserOperationResult<T> Invalid<T>(string errorCode, string? field) =>
        new(UserOperationStatus.Invalid, ErrorCode: errorCode, Field: field);

    /// <summary>Mot de passe provisoire conforme à <see cref="PasswordPolicy"/> : lettres et chiffres sans caractère ambigu.</summary>
    private static string NewTemporaryPassword()
    {
        // Each position is drawn from the full alphabet with RandomNumberGenerator. The first is
        // then forced to a letter and the last to a digit, so every password holds at least one of
        // each.
        var alphabet = TemporaryPasswordLetters + TemporaryPasswordDigits;
        var chars = new char[TemporaryPasswordLength];
        for (int i = 0; i < chars.Length; i++)
        {
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        }

        chars[0] = TemporaryPasswordLetters[RandomNumberGenerator.GetInt32(TemporaryPasswordLetters.Length)];
        chars[^1] = TemporaryPasswordDigits[RandomNumberGenerator.GetInt32(TemporaryPasswordDigits.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Queues an audit row in the context without saving. Callers save it with or after their own
    /// changes. The entity id is written in invariant culture.
    /// </summary>
    private void Audit(string entityType, int entityId, string action, UserActionContext context) =>
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = clock.UtcNow,
        });

    /// <summary>
    /// Matches exactly '#RRGGBB' with hex digits of either case. '#fff' and 'a1b2c3' both fail.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColorPattern();
}
