/*
 * Reads the audit log without tracking. SearchAsync narrows it with optional date, author, action
 * and entity filters, counts the matches, then returns one page, newest first. GetAsync returns
 * one entry with its before/after JSON. GetFiltersAsync lists the distinct values a filter screen
 * can offer, each list capped at MaxFilterValues. SearchAsync and GetAsync both shape their
 * entries through Project, which adds the author's username.
 */
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Entities;

namespace SelvoMex.Services.Security;

/// <summary>
/// Lecture du journal d'audit (M16) : pages filtrées, du plus récent au plus ancien, avec le
/// nom de l'auteur ; valeurs proposées par les filtres, bornées.
/// </summary>
public sealed class AuditQueryService(SelvoMexDbContext db) : IAuditQueryService
{
    /// <summary>
    /// Upper bound for PageSize: a request for 1000 rows is clamped to 500.
    /// </summary>
    private const int MaxPageSize = 500;
    private const int MaxFilterValues = 200;

    /// <inheritdoc />
    public async Task<AuditPageDto> SearchAsync(
        AuditQuery query, UserActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var logs = db.AuditLogs.AsNoTracking();
        if (query.From is { } from)
        {
            // From is inclusive, starting at midnight UTC of that day.
            var start = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            logs = logs.Where(a => a.OccurredAtUtc >= start);
        }

        if (query.Until is { } until)
        {
            // Until is made inclusive by using the next day's midnight as an exclusive bound, so
            // entries up to the last instant of that day match.
            var end = until.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            logs = logs.Where(a => a.OccurredAtUtc < end);
        }

        if (query.UserId is { } userId)
        {
            logs = logs.Where(a => a.UserId == userId);
        }

        if (!string.IsNullOrWhiteSpace(query.Action))
        {
            logs = logs.Where(a => a.Action == query.Action);
        }

        if (!string.IsNullOrWhiteSpace(query.EntityType))
        {
            logs = logs.Where(a => a.EntityType == query.EntityType);
        }

        if (!string.IsNullOrWhiteSpace(query.EntityId))
        {
            logs = logs.Where(a => a.EntityId == query.EntityId);
        }

        // A page below 1 becomes 1, and the size is clamped to 1..MaxPageSize. For example, page 3
        // with size 50 skips 100 rows. Total counts every filtered row, not just the page.
        int page = Math.Max(query.Page, 1);
        int pageSize = Math.Clamp(query.PageSize, 1, MaxPageSize);
        int total = await logs.CountAsync(cancellationToken);
        // Id breaks ties between entries with the same timestamp, so the page boundaries stay
        // stable.
        var entries = await Project(logs.OrderByDescending(a => a.OccurredAtUtc).ThenByDescending(a => a.Id))
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
        return new AuditPageDto(entries, total, page, pageSize);
    }

    /// <inheritdoc />
    public async Task<AuditEntryDetailDto?> GetAsync(
        int entryId, UserActionContext context, CancellationToken cancellationToken = default)
    {
        // The first read loads the raw row for its JSON columns and detects a missing id. The
        // second projects the same row to get the author name.
        var log = await db.AuditLogs.AsNoTracking().FirstOrDefaultAsync(a => a.Id == entryId, cancellationToken);
        if (log is null)
        {
            return null;
        }

        var entry = await Project(db.AuditLogs.AsNoTracking().Where(a => a.Id == entryId)).SingleAsync(cancellationToken);
        return new AuditEntryDetailDto(entry, log.BeforeJson, log.AfterJson);
    }

    /// <inheritdoc />
    public async Task<AuditFiltersDto> GetFiltersAsync(UserActionContext context, CancellationToken cancellationToken = default)
    {
        var actions = await db.AuditLogs.Select(a => a.Action).Distinct().OrderBy(a => a)
            .Take(MaxFilterValues).ToListAsync(cancellationToken);
        var entityTypes = await db.AuditLogs.Select(a => a.EntityType).Distinct().OrderBy(t => t)
            .Take(MaxFilterValues).ToListAsync(cancellationToken);
        // Only users who wrote at least one audit entry are offered, ordered by username.
        var users = await db.Users.AsNoTracking()
            .Where(u => db.AuditLogs.Any(a => a.UserId == u.Id))
            .OrderBy(u => u.Username)
            .Take(MaxFilterValues)
            .Select(u => new AuditAuthorDto(u.Id, u.Username))
            .ToListAsync(cancellationToken);
        return new AuditFiltersDto(actions, entityTypes, users);
    }

    /// <summary>
    /// A left join keeps an entry whose UserId matches no user, with an empty username, instead of
    /// dropping it. The last flag tells whether the entry carries before or after JSON.
    /// </summary>
    private IQueryable<AuditEntryDto> Project(IQueryable<AuditLog> logs) =>
        from a in logs
        join u in db.Users on a.UserId equals u.Id into authors
        from u in authors.DefaultIfEmpty()
        select new AuditEntryDto(
            a.Id, a.OccurredAtUtc, u != null ? u.Username : string.Empty, a.UserId, a.Action, a.EntityType, a.EntityId,
            a.WorkstationId, a.BeforeJson != null || a.AfterJson != null);
}
