namespace SelvoMex.Domain.Contracts.Common;

/// <summary>
/// A single page of data with the total count for pager display.
/// </summary>
public sealed record PagedResult<TItem>(IReadOnlyList<TItem> Items, int TotalCount);
