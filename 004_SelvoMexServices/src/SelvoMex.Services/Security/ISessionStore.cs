using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

/// <summary>
/// Single source of truth for the runtime "who is logged in on this
/// workstation" pointer. Reads are scoped by the caller; the WPF
/// activity-tracker keeps a local copy of the minimal fields it needs but
/// refreshes from here through <see cref="TryGet"/>.
/// </summary>
public interface ISessionStore
{
	/// <summary>
	/// Mint a fresh session for an authenticated local operator. Replaces
	/// any session already on this workstation - the caller is expected to
	/// flush a logout audit entry first if the prior session deserves one.
	/// </summary>
	SessionTicket Create(
		int userId,
		string username,
		UserRole role,
		Guid workstationId,
		WorkstationRole workstationRole);

	/// <summary>Look up a session by its opaque token. <c>false</c> if revoked or unknown.</summary>
	bool TryGet(string token, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SessionTicket? session);

	/// <summary>Revoke one session (logout, replacement). No-op if already gone.</summary>
	void Revoke(string token);

	/// <summary>
	/// Revoke every session for a given user.
	/// </summary>
	void RevokeAllForUser(int userId);
}
