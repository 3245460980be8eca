/*
 * Wraps secrets with Windows DPAPI in machine scope and tags the result with the "dpapi:" prefix,
 * so Reveal can tell protected values from plain ones. Reveal returns untagged input unchanged,
 * with null becoming empty. It decrypts only tagged values, and that works only on Windows and
 * only on the machine that protected them.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelvoMex.Services.Security;

public static class MachineSecretProtector
{
    public const string Prefix = "dpapi:";

    /// <summary>
    /// Fixed extra entropy passed to both Protect and Unprotect; changing it makes every previously
    /// protected secret unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("SelvoMex.MachineSecret.v1");

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var bytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plaintext),
            Entropy,
            DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(bytes);
    }

    public static string Reveal(string value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value ?? string.Empty;
        }

        var payload = value[Prefix.Length..];
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "Un secret protege par DPAPI ne peut etre lu que sous Windows.");
        }

        try
        {
            var plain = ProtectedData.Unprotect(
                Convert.FromBase64String(payload),
                Entropy,
                DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception exception)
            when (exception is CryptographicException or FormatException)
        {
            throw new CryptographicException(
                "Un secret protege de cette installation ne peut pas etre dechiffre sur " +
                "cette machine. Les fichiers ont ete copies depuis un autre poste, ou " +
                "Windows a ete reinstalle. Reinstallez SelvoMex, ou restaurez les " +
                "secrets depuis le fichier de recuperation imprime a l'installation " +
                "(DEC-08, GAP-ARC-14).",
                exception);
        }
    }
}
