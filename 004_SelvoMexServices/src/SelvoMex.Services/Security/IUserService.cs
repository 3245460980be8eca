/*
 * Declares the user-administration contract for accounts and practitioners: listing, creation,
 * update and password reset. Every call takes a UserActionContext. The list calls return plain
 * read-only lists. Each change returns a UserOperationResult whose status is a UserOperationStatus
 * and whose codes can be checked against UserErrorCodes.
 */
using SelvoMex.Domain.Contracts.Security;

namespace SelvoMex.Services.Security;

public interface IUserService
{
    Task<IReadOnlyList<UserListItemDto>> ListUsersAsync(
        UserActionContext context,
        string? search = null,
        CancellationToken cancellationToken = default);

    Task<UserOperationResult<UserListItemDto>> CreateUserAsync(
        CreateUserRequest request,
        UserActionContext context,
        CancellationToken cancellationToken = default);

    Task<UserOperationResult<UserListItemDto>> UpdateUserAsync(
        int userId,
        UpdateUserRequest request,
        UserActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no password among its arguments, so whatever the reset produces reaches the caller
    /// only through the PasswordResetDto inside the result.
    /// </summary>
    Task<UserOperationResult<PasswordResetDto>> ResetPasswordAsync(
        int userId,
        UserActionContext context,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PractitionerListItemDto>> ListPractitionersAsync(
        UserActionContext context,
        CancellationToken cancellationToken = default);

    Task<UserOperationResult<PractitionerListItemDto>> CreatePractitionerAsync(
        SavePractitionerRequest request,
        UserActionContext context,
        CancellationToken cancellationToken = default);

    Task<UserOperationResult<PractitionerListItemDto>> UpdatePractitionerAsync(
        int practitionerId,
        SavePractitionerRequest request,
        UserActionContext context,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Values start at 1, so a zero default matches no member and never reads as Success.
/// ValidationError has the same value as Invalid, so the two cannot be separate case labels in one
/// switch.
/// </summary>
public enum UserOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    ValidationError = Invalid,
}

/// <summary>
/// These are rule-failure codes returned with a result; all of them share one prefix and differ
/// only in their final number.
/// </summary>
public static class UserErrorCodes
{
    public const string PasswordPolicy = "ERR-M16-04";
    public const string LastActiveAdmin = "ERR-M16-08";
    public const string SelfDemotion = "ERR-M16-09";
    public const string UsernameTaken = "ERR-M16-10";
    public const string PractitionerRequired = "ERR-M16-11";
    public const string RequiredField = "ERR-M16-13";
    public const string ColorInvalid = "ERR-M16-14";
    public const string PractitionerInUse = "ERR-M16-15";
}
