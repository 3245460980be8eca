using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelvoMex.Services.Licensing;

/// <summary>
/// A parsed SELVOMEX license token.
///
/// Wire format:  SELVOMEX-LIC-V2.&lt;base64url(payload)&gt;.&lt;base64url(signature)&gt;
///
/// The signed payload is the exact UTF-8 JSON byte-string that was transported
/// (not a re-serialized object), so the server's JSON formatter can never
/// invalidate a signature.
/// </summary>
public sealed class LicenseToken
{
    public const string Prefix = "SELVOMEX-LIC-V2";

    private const int SupportedVersion = 2;
    private const int RawSignatureLength = 64; // ECDSA P-256, IEEE P1363 r||s
    private const string DateFormat = "yyyy-MM-dd";

    private readonly byte[] _payload;
    private readonly byte[] _signature;

    private LicenseToken(byte[] payload, byte[] signature, string serial, string cabinetName,
        string edition, string fingerprint, DateOnly issuedOn, DateOnly expiresOn)
    {
        _payload = payload;
        _signature = signature;
        Serial = serial;
        CabinetName = cabinetName;
        Edition = edition;
        Fingerprint = fingerprint;
        IssuedOn = issuedOn;
        ExpiresOn = expiresOn;
    }

    /// <summary>Serial as stamped by the generator.</summary>
    public string Serial { get; }

    /// <summary>Licensee — the cabinet (or clinic) this license was issued to.</summary>
    public string CabinetName { get; }

    public string Edition { get; }

    /// <summary>Machine-code fingerprint of the licensed machine.</summary>
    public string Fingerprint { get; }

    public DateOnly IssuedOn { get; }
    public DateOnly ExpiresOn { get; }

    /// <summary>
    /// Parses a token string pasted by the user. Returns null when the string is
    /// not a well-formed SELVOMEX license — every failure mode (wrong prefix,
    /// bad base64, malformed JSON, missing fields) collapses to null on purpose so
    /// the caller can show one generic message instead of leaking structure.
    /// </summary>
    public static LicenseToken? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Base64url never contains '.', so a well-formed token always splits into exactly three
        // parts.
        var parts = raw.Trim().Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal))
            return null;

        // The length check rejects DER-encoded signatures here, so only the fixed 64-byte form
        // reaches verification and a wrong-format signature fails Parse, not HasValidSignature.
        if (DecodeBase64Url(parts[1]) is not { } payload ||
            DecodeBase64Url(parts[2]) is not { } signature ||
            signature.Length != RawSignatureLength)
            return null;

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            if (!root.TryGetProperty("v", out var versionEl) ||
                versionEl.ValueKind != JsonValueKind.Number ||
                versionEl.GetInt32() != SupportedVersion)
                return null;

            if (ReadString(root, "ser") is not { } serial ||
                ReadString(root, "cab") is not { } cabinet ||
                ReadString(root, "ed") is not { } edition ||
                ReadString(root, "fp") is not { } fingerprint ||
                ReadDate(root, "iat") is not { } issued ||
                ReadDate(root, "exp") is not { } expires)
                return null;

            return new LicenseToken(payload, signature, serial, cabinet, edition, fingerprint, issued, expires);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies the signature against an X.509 SubjectPublicKeyInfo (P-256) blob,
    /// base64-encoded — exactly what `openssl ec -pubout` and `ECDsa.ExportSubjectPublicKeyInfo()`
    /// produce. The check runs over the raw payload bytes as transported.
    /// </summary>
    public bool HasValidSignature(string? publicKeySpkiBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeySpkiBase64))
            return false;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            // The hash is SHA-256 over the stored payload bytes, not over the parsed fields, so
            // any byte change in the JSON invalidates the signature.
            return ecdsa.VerifyData(_payload, _signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    private static string? ReadString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;
    }

    private static DateOnly? ReadDate(JsonElement root, string name)
    {
        // The exact format with invariant culture requires two-digit month and day, so dates
        // without leading zeros are rejected.
        return ReadString(root, name) is { } text &&
               DateOnly.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    private static byte[]? DecodeBase64Url(string segment)
    {
        // Trailing '=' padding is stripped so both padded and unpadded segments decode. An empty
        // segment yields an empty array, which later fails the length or JSON check.
        var trimmed = segment.TrimEnd('=');
        // The buffer can be larger than the decoded data. For example, an 86-character unpadded
        // segment allows 64 bytes, which is exactly one P-256 signature.
        var buffer = new byte[Base64Url.GetMaxDecodedLength(trimmed.Length)];

        try
        {
            // Only the bytes actually written are copied, so the returned array never carries
            // unused buffer bytes into the signature length check.
            return Base64Url.TryDecodeFromChars(trimmed.AsSpan(), buffer, out var written)
                ? buffer.AsSpan(0, written).ToArray()
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    internal ReadOnlySpan<byte> PayloadBytes => _payload;

    /// <summary>
    /// This returns the payload JSON only, without prefix or signature, so it cannot be pasted back
    /// as a token.
    /// </summary>
    public override string ToString() => Encoding.UTF8.GetString(_payload);
}
