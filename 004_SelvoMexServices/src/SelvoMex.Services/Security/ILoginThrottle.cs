namespace SelvoMex.Services.Security;

/// <summary>
/// Per-process brute-force guard for the login screen. Tracks consecutive
/// failures per username and tells the caller how long to hold off once the
/// budget is spent. In-memory by design: the threat model here is unattended
/// poking at one workstation's login box, not a distributed attack, and a
/// restart resets the budget.
/// </summary>
public interface ILoginThrottle
{
	/// <summary>
	/// True (with the wait length) when the username is on cooldown; false when
	/// the next attempt is allowed to call the user repository.
	/// </summary>
	bool TryGetRetrySeconds(string username, out int retryAfterSeconds);

	/// <summary>
	/// Record one failed attempt. Hitting the budget arms the cooldown and
	/// resets the counter, so the next window starts fresh.
	/// </summary>
	void RegisterFailure(string username);

	/// <summary>Clear the username after a successful login (cooldown and counter both).</summary>
	void RegisterSuccess(string username);
}
