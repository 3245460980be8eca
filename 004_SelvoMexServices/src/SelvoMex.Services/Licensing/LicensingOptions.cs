namespace SelvoMex.Services.Licensing;

/// <summary>
/// Settings for the licensing layer.
/// </summary>
public sealed class LicensingOptions
{
    public const string LicenseFileName = "license.lic";

    /// <summary>
    /// X.509 SubjectPublicKeyInfo (P-256), base64. Generate the keypair once,
    /// keep the private half in the secret store, and bake only this half in.
    ///
    ///   openssl ecparam -name prime256v1 -genkey -noout -out license-signing.key
    ///   openssl ec -in license-signing.key -pubout -outform DER | base64 -w0
    ///
    /// Rotating it invalidates every license already issued, so treat the signing
    /// key as a root of trust.
    /// </summary>
    public required string PublicKey { get; init; }

    /// <summary>Directory for license.lic.</summary>
    public required string StorageDirectory { get; init; }

    /// <summary>
    /// Server that redeems a short activation code (e.g.
    /// "https://license.example/v1/activate") for a token. Optional.
    /// </summary>
    public string? ActivationUrl { get; init; }

    public int ExpiryWarningDays { get; init; } = 30;

    public int ActivationTimeoutSeconds { get; init; } = 15;

    /// <summary>
    /// Licence check turned off for development: SELVOMEX_LICENSING_DISABLED=1 and
    /// Licensing:Enforce=false together; the status then reads DevelopmentBypass.
    /// </summary>
    public bool DevelopmentBypass { get; init; }

    public string LicenseFilePath => Path.Combine(StorageDirectory, LicenseFileName);
}
