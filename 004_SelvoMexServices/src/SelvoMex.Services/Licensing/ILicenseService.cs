using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Settings;

namespace SelvoMex.Services.Licensing;

/// <summary>
/// Public facade for the installation's licence: status, offline and online
/// activation, remote verification and the resulting access level.
/// </summary>
public interface ILicenseService
{
	/// <summary>Current licence status of this installation.</summary>
	Task<LicenseStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);

	/// <summary>Activate a licence from a key entered by the operator.</summary>
	Task<SettingOperationResult<LicenseStatusDto>> ActivateAsync(
		ActivateLicenseRequest request,
		SettingActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Activate a licence against the licensing server.</summary>
	Task<SettingOperationResult<LicenseStatusDto>> ActivateOnlineAsync(
		ActivateOnlineRequest request,
		SettingActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>Run one remote verification of the licence.</summary>
	Task RefreshRemoteStatusAsync(CancellationToken cancellationToken = default);

	/// <summary>The access level granted by the current licence.</summary>
	Task<LicenseAccessLevel> GetAccessLevelAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The three observable outcomes of one remote verification
/// (<see cref="ILicenseService.RefreshRemoteStatusAsync"/>). A definitive
/// server answer changes the access level; a miss (<see cref="NoAnswer"/>)
/// leaves the level untouched and only the connectivity state is recorded —
/// the execution rule "late sync never degrades to a definitive deactivation".
/// </summary>
public enum RemoteLicenseVerdict
{
	/// <summary>No definitive answer: network, timeout, HTTP 5xx.</summary>
	NoAnswer = 0,

	/// <summary>The server acknowledged an active licence for this installation.</summary>
	Active,

	/// <summary>The licence is deactivated, deleted, or was never activated (410).</summary>
	Disabled
}
