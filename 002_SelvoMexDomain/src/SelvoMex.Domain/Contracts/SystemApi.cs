using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.SystemApi;

/// <summary>
/// The payload of health (KAT-107): a readiness probe answering "is this install alive, and
/// healthy". Unlike the bare version string, it reports on the database behind the install, so a
/// monitor can tell "running" and "database unreachable" apart, and can read the schema version.
/// A status text, a connection flag, the schema version and the executable's version, nothing
/// more: no license detail, no file path.
/// </summary>
public sealed record HealthDto(
    string Status,
    bool DatabaseConnected,
    string SchemaVersion,
    string Version);

/// <summary>
/// The payload of the KAT-94 licence status: the licence state, the cabinet and edition it names,
/// its expiry and the days remaining, alongside the machine fingerprint of this install.
/// </summary>
public sealed record LicenseStatusDto(
    LicenseState State,
    string? CabinetName,
    string? Edition,
    DateOnly? ExpiresOn,
    int? DaysRemaining,
    string MachineFingerprint);

/// <summary>
/// The KAT-107b offline-activation request: the signed licence token exactly as the vendor sent it.
/// </summary>
public sealed record ActivateLicenseRequest(string LicenseToken);

/// <summary>
/// The KAT-126 online-activation request: the product key exactly as the cabinet or the admin
/// console showed it. Keys are credential-class values.
/// </summary>
public sealed record ActivateOnlineRequest(string ProductKey);

/// <summary>
/// The executable's own version string.
/// </summary>
public sealed record VersionDto(string Version);
