namespace SelvoMex.Domain.Abstractions;

/// <summary>
/// One-way password hashing with a pluggable algorithm (impl-decisions §5.2 #38, arch §5.11).
/// Only the opaque hash string ever reaches the database.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>Produces the opaque stored hash from a plaintext password.</summary>
    /// <param name="password">Plaintext, never persisted.</param>
    /// <returns>Opaque hash.</returns>
    string Hash(string password);

    /// <summary>Checks a plaintext password against a stored hash.</summary>
    /// <param name="password">Plaintext to check.</param>
    /// <param name="passwordHash">Hash previously produced by <see cref="Hash"/>.</param>
    /// <returns>Whether the password matches.</returns>
    bool Verify(string password, string passwordHash);
}
