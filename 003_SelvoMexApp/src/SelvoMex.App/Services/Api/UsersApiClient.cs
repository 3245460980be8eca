/*
 * Wraps the shared ApiClient with typed calls for user accounts, practitioners and the audit log.
 * Each method builds a relative route from the three base constants and passes it, with any
 * request body, to one ApiClient verb. The class holds no state beyond the injected ApiClient.
 * Numbers are formatted with the invariant culture so routes do not depend on the current culture.
 * Audit search is the only call that builds a query string with several parameters.
 */
namespace SelvoMex.App.Services.Api;

using System.Globalization;
using System.Text;

using SelvoMex.Domain.Contracts.Security;

public sealed class UsersApiClient : IUsersApiClient
{
    private const string UsersRoute = "/api/users";
    private const string PractitionersRoute = "/api/users/practitioners";
    private const string AuditRoute = "/api/audit";

    private readonly ApiClient _api;

    public UsersApiClient(ApiClient api) => _api = api;

    public Task<IReadOnlyList<UserListItemDto>> ListUsersAsync(string? search = null, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace search sends the bare route. Otherwise the trimmed term is
        // escaped, so " ana maria " becomes ?search=ana%20maria.
        var route = string.IsNullOrWhiteSpace(search)
            ? UsersRoute
            : UsersRoute + "?search=" + Uri.EscapeDataString(search.Trim());
        return _api.GetAsync<IReadOnlyList<UserListItemDto>>(route, cancellationToken);
    }

    public Task<UserListItemDto> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<CreateUserRequest, UserListItemDto>(UsersRoute, request, cancellationToken);

    public Task<UserListItemDto> UpdateUserAsync(int userId, UpdateUserRequest request, CancellationToken cancellationToken = default) =>
        _api.PutAsync<UpdateUserRequest, UserListItemDto>(UserRoute(userId), request, cancellationToken);

    /// <summary>
    /// Posts to the user's reset-password sub-route with no request body and returns the reset
    /// result.
    /// </summary>
    public Task<PasswordResetDto> ResetPasswordAsync(int userId, CancellationToken cancellationToken = default) =>
        _api.PostAsync<PasswordResetDto>(UserRoute(userId) + "/reset-password", cancellationToken);

    public Task<IReadOnlyList<PractitionerListItemDto>> ListPractitionersAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<IReadOnlyList<PractitionerListItemDto>>(PractitionersRoute, cancellationToken);

    public Task<PractitionerListItemDto> CreatePractitionerAsync(SavePractitionerRequest request, CancellationToken cancellationToken = default) =>
        _api.PostAsync<SavePractitionerRequest, PractitionerListItemDto>(PractitionersRoute, request, cancellationToken);

    public Task<PractitionerListItemDto> UpdatePractitionerAsync(int practitionerId, SavePractitionerRequest request, CancellationToken cancellationToken = default) =>
        _api.PutAsync<SavePractitionerRequest, PractitionerListItemDto>(PractitionerRoute(practitionerId), request, cancellationToken);

    public Task<AuditPageDto> SearchAuditAsync(AuditQuery query, CancellationToken cancellationToken = default)
    {
        // A null query is rejected here, before any route is built.
        ArgumentNullException.ThrowIfNull(query);
        return _api.GetAsync<AuditPageDto>(BuildAuditRoute(query), cancellationToken);
    }

    /// <summary>
    /// Uses GetOrNullAsync rather than GetAsync, matching the nullable detail result.
    /// </summary>
    public Task<AuditEntryDetailDto?> GetAuditEntryAsync(int entryId, CancellationToken cancellationToken = default) =>
        _api.GetOrNullAsync<AuditEntryDetailDto>(AuditRoute + "/" + entryId.ToString(CultureInfo.InvariantCulture), cancellationToken);

    public Task<AuditFiltersDto> GetAuditFiltersAsync(CancellationToken cancellationToken = default) =>
        _api.GetAsync<AuditFiltersDto>(AuditRoute + "/filters", cancellationToken);

    private static string BuildAuditRoute(AuditQuery query)
    {
        // The separator starts as '?'. The local Append switches it to '&' only after a parameter
        // is actually written, so skipped values never leave a stray '&' or drop the '?'.
        var route = new StringBuilder(AuditRoute);
        var separator = '?';

        static void Append(StringBuilder target, ref char separatorRef, string name, string? value)
        {
            // Null, empty or whitespace values are left out of the query string entirely.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            target.Append(separatorRef).Append(name).Append('=').Append(Uri.EscapeDataString(value));
            separatorRef = '&';
        }

        // Dates are written as yyyy-MM-dd, and parameters appear in this fixed order. With only
        // Page 2 and PageSize 50 set, the result is /api/audit?page=2&pageSize=50.
        Append(route, ref separator, "from", query.From?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Append(route, ref separator, "until", query.Until?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Append(route, ref separator, "userId", query.UserId?.ToString(CultureInfo.InvariantCulture));
        Append(route, ref separator, "action", query.Action);
        Append(route, ref separator, "entityType", query.EntityType);
        Append(route, ref separator, "entityId", query.EntityId);
        Append(route, ref separator, "page", query.Page.ToString(CultureInfo.InvariantCulture));
        Append(route, ref separator, "pageSize", query.PageSize.ToString(CultureInfo.InvariantCulture));

        return route.ToString();
    }

    /// <summary>
    /// The id goes into the path unchecked. The invariant culture keeps its text the same under any
    /// current culture.
    /// </summary>
    private static string UserRoute(int userId) =>
        UsersRoute + "/" + userId.ToString(CultureInfo.InvariantCulture);

    private static string PractitionerRoute(int practitionerId) =>
        PractitionersRoute + "/" + practitionerId.ToString(CultureInfo.InvariantCulture);
}
