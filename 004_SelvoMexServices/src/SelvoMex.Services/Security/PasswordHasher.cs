/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 and a fresh 16-byte random salt, producing
 * "v1$pbkdf2$iterations$salt$hash" with Base64 salt and hash. Verify parses that string back and
 * reruns the derivation with the stored iteration count, salt and hash length. Hashes made with
 * another iteration setting therefore still verify. A malformed stored value yields false rather
 * than an exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using SelvoMex.Domain.Abstractions;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;

namespace SelvoMex.Services.Security;

public sealed class PasswordHasher : IPasswordHasher
{
    public const int DefaultIterations = 600_000;

    private const string Version = "v1";
    private const string Algorithm = "pbkdf2";
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;

    private readonly int _iterations;

    public PasswordHasher(int iterations = DefaultIterations)
    {
        // Zero or negative counts throw; 600,000 is used when no count is given.
        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, 1);
        _iterations = iterations;
    }

    public string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = KeyDerivation.Pbkdf2(
            password,
            salt,
            KeyDerivationPrf.HMACSHA256,
            _iterations,
            HashSizeBytes);

        return string.Create(CultureInfo.InvariantCulture,
            $"{Version}${Algorithm}${_iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
    }

    public bool Verify(string password, string passwordHash)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(passwordHash))
        {
            return false;
        }

        var parts = passwordHash.Split('$');
        if (parts.Length != 5 || parts[0] != Version || parts[1] != Algorithm)
        {
            return false;
        }

        // NumberStyles.None accepts only plain digits, so "+5", " 5" or "-1" fail to parse.
        if (!int.TryParse(parts[2],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var iterations) || iterations < 1)
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[3]);
            expected = Convert.FromBase64String(parts[4]);
        }
        catch (FormatException)
        {
            return false;
        }

        if (salt.Length == 0 || expected.Length == 0)
        {
            return false;
        }

        // Derives exactly as many bytes as the stored hash holds. It then compares them in fixed
        // time, so timing does not show where the first mismatching byte is.
        var actual = KeyDerivation.Pbkdf2(
            password,
            salt,
            KeyDerivationPrf.HMACSHA256,
            iterations,
            expected.Length);

        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
