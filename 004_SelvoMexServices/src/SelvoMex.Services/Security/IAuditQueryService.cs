using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

/// <summary>
/// Read side of <see cref="AuditEntry"/> — the query behind the audit
/// log screen. Reads are tenant-scoped by <c>FILTER.clinic_id</c>; ordering is
/// newest first. The screen is gated by
/// <see cref="MenuCode.AuditLog"/>, which the app passes as
/// <see cref="UserActionContext.RequiredMenu"/>.
/// </summary>
public interface IAuditQueryService
{
	/// <summary>One page per
	/// <paramref name="query"/> filters, with the filter tallies in the same
	/// roundtrip.</summary>
	Task<AuditPageDto> SearchAsync(
		AuditQuery query,
		UserActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// One entry, joined to the actor identity and the tenant name. Filtered
	/// by tenant too, so an id from another clinic resolves to nothing.
	/// </summary>
	/// <exception cref="KeyNotFoundException">
	/// The entry does not exist, or belongs to another tenant.
	/// </exception>
	Task<AuditEntryDetailDto?> GetAsync(
		int entryId,
		UserActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// The set of values the filter dropdowns enumerate: the table and
	/// action codes actually logged in this tenant, and every user
	/// who has ever acted (so the filter still carries the name of someone
	/// since deactivated — who must be findable). Bounded by the caps in
	/// <see cref="AuditFiltersDto"/> so a odd history cannot overwhelm a
	/// combo box.
	/// </summary>
	Task<AuditFiltersDto> GetFiltersAsync(
		UserActionContext context,
		CancellationToken cancellationToken = default);
}
