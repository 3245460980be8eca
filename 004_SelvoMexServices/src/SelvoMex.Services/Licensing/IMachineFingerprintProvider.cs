namespace SelvoMex.Services.Licensing;

/// <summary>
/// Computes a stable hex string identifying the hardware this installation runs
/// on (V2-5). Used as signing input when online activation binds a licence to a
/// machine.
/// </summary>
public interface IMachineFingerprintProvider
{
	/// <summary>
	/// Returns the SHA-256 of a stable hardware marker (Windows MachineGuid/Linux
	/// machine-id via <see cref="Infrastructure.System.HardwareIdReader"/>, or the
	/// joined MAC addresses as fallback). Returns an empty string if every source
	/// is unavailable so callers can refuse to continue.
	/// </summary>
	string GetFingerprint();
}
