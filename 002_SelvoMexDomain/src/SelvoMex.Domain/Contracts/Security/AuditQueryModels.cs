using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Security;

// One row of the audit-trail list.
public sealed record AuditEntryDto(
    int      Id,
    DateTime OccurredAtUtc,
    string   Username,
    int?     UserId,
    string   Action,
    string   EntityType,
    string   EntityId,
    string?  WorkstationId,
    bool     HasDetail);

// A page of audit rows plus paging metadata.
public sealed record AuditPageDto(
    IReadOnlyList<AuditEntryDto> Entries,
    int TotalCount,
    int Page,
    int PageSize);

// Full detail — the row plus the before/after payloads.
public sealed record AuditEntryDetailDto(
    AuditEntryDto Entry,
    string? BeforeJson,
    string? AfterJson);

// Distinct values that can be filtered by.
public sealed record AuditFiltersDto(
    IReadOnlyList<string>        Actions,
    IReadOnlyList<string>        EntityTypes,
    IReadOnlyList<AuditAuthorDto> Users);

/// <summary>
/// One author option in AuditFiltersDto.Users. Unlike AuditEntryDto.UserId, UserId here is
/// non-nullable, so entries recorded without a user id cannot be listed as an author option by id.
/// </summary>
public sealed record AuditAuthorDto(int UserId, string Username);
