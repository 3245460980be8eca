using SelvoMex.Domain.Contracts.Security;

namespace SelvoMex.App.Services.Api;

/// <summary>API operations for users, practitioners, and audit.</summary>
public interface IUsersApiClient
{
    /// <summary>Lists users with their roles.</summary>
    Task<IReadOnlyList<UserListItemDto>> ListUsersAsync(string? search = null, CancellationToken cancellationToken = default);

    /// <summary>Creates a user with the given roles.</summary>
    Task<UserListItemDto> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default);

    /// <summary>Updates a user.</summary>
    Task<UserListItemDto> UpdateUserAsync(int userId, UpdateUserRequest request, CancellationToken cancellationToken = default);

    /// <summary>Resets a user's PIN to the blank PIN.</summary>
    Task<PasswordResetDto> ResetPasswordAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Lists practitioners.</summary>
    Task<IReadOnlyList<PractitionerListItemDto>> ListPractitionersAsync(CancellationToken cancellationToken = default);

    /// <summary>Creates a practitioner.</summary>
    Task<PractitionerListItemDto> CreatePractitionerAsync(SavePractitionerRequest request, CancellationToken cancellationToken = default);

    /// <summary>Updates a practitioner.</summary>
    Task<PractitionerListItemDto> UpdatePractitionerAsync(int practitionerId, SavePractitionerRequest request, CancellationToken cancellationToken = default);

    /// <summary>Searches the audit, newest first, with optional filters and pagination (PIN never included).</summary>
    Task<AuditPageDto> SearchAuditAsync(AuditQuery query, CancellationToken cancellationToken = default);

    /// <summary>One audit entry with its before/after snapshots; <see langword="null"/> when it does not exist.</summary>
    Task<AuditEntryDetailDto?> GetAuditEntryAsync(int entryId, CancellationToken cancellationToken = default);

    /// <summary>Filter dropdown contents for the audit view.</summary>
    Task<AuditFiltersDto> GetAuditFiltersAsync(CancellationToken cancellationToken = default);
}
