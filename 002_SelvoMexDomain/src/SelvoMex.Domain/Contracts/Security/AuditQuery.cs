namespace SelvoMex.Domain.Contracts.Security;

/// <summary>
/// Filters for the journalisation viewer. All filter properties are
/// optional; pagination defaults to page 1 with 100 rows per page.
/// </summary>
public sealed record AuditQuery(
    DateOnly? From = null,
    DateOnly? Until = null,
    int? UserId = null,
    string? Action = null,
    string? EntityType = null,
    string? EntityId = null,
    int Page = 1,
    int PageSize = 100);
