using System.Buffers.Binary;
using System.Security.Cryptography;

namespace SelvoMex.Services.Backup;

/// <summary>
/// Chiffrement des archives <c>.fcbak</c> par la phrase de sauvegarde : cle AES-256 derivee par PBKDF2-SHA256
/// (sel aleatoire par archive), contenu chiffre et authentifie par AES-GCM en blocs de 1 Mio. Chaque bloc porte
/// son rang et la marque du dernier bloc dans ses donnees authentifiees : un bloc deplace, modifie ou une archive
/// tronquee est refuse au dechiffrement.
/// </summary>
/// <remarks>
/// Format : <c>SMXBAK01</c>, sel (16 octets), iterations (int32 LE), puis des blocs
/// <c>[longueur int32 LE][chiffre][etiquette 16 octets]</c> ; le dernier bloc est le premier plus court que 1 Mio.
/// </remarks>
public static class BackupArchiveCrypto
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Iterations = 600_000;
    private const int MaxIterations = 10_000_000;
    private const int ChunkSize = 1 << 20;

    /// <summary>Signature de tete des archives.</summary>
    private static ReadOnlySpan<byte> Magic => "SMXBAK01"u8;

    /// <summary>Chiffre <paramref name="plain"/> vers <paramref name="encrypted"/>.</summary>
    public static async Task EncryptAsync(
        Stream plain, Stream encrypted, string passphrase, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plain);
        ArgumentNullException.ThrowIfNull(encrypted);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        byte[] header = new byte[Magic.Length + SaltSize + sizeof(int)];
        Magic.CopyTo(header);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        salt.CopyTo(header, Magic.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(Magic.Length + SaltSize), Iterations);
        await encrypted.WriteAsync(header, cancellationToken);

        using var aes = new AesGcm(DeriveKey(passphrase, salt, Iterations), TagSize);
        byte[] buffer = new byte[ChunkSize];
        byte[] cipher = new byte[ChunkSize];
        byte[] tag = new byte[TagSize];
        byte[] length = new byte[sizeof(int)];
        for (long index = 0; ; index++)
        {
            int read = await plain.ReadAtLeastAsync(buffer, ChunkSize, throwOnEndOfStream: false, cancellationToken);
            bool last = read < ChunkSize;
            aes.Encrypt(Nonce(index), buffer.AsSpan(0, read), cipher.AsSpan(0, read), tag, AssociatedData(index, last));

            BinaryPrimitives.WriteInt32LittleEndian(length, read);
            await encrypted.WriteAsync(length, cancellationToken);
            await encrypted.WriteAsync(cipher.AsMemory(0, read), cancellationToken);
            await encrypted.WriteAsync(tag, cancellationToken);
            if (last)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Dechiffre <paramref name="encrypted"/> vers <paramref name="plain"/>. Leve <see cref="InvalidDataException"/>
    /// pour un fichier qui n'est pas une archive, <see cref="CryptographicException"/> pour une phrase erronee
    /// ou une archive alteree.
    /// </summary>
    public static async Task DecryptAsync(
        Stream encrypted, Stream plain, string passphrase, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(encrypted);
        ArgumentNullException.ThrowIfNull(plain);
        ArgumentException.ThrowIfNullOrEmpty(passphrase);

        byte[] header = new byte[Magic.Length + SaltSize + sizeof(int)];
        int headerRead = await encrypted.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
        int iterations = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length + SaltSize));
        if (headerRead < header.Length || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic)
            || iterations is <= 0 or > MaxIterations)
        {
            throw new InvalidDataException("Le fichier n'est pas une archive de sauvegarde SelvoMex.");
        }

        byte[] salt = header[Magic.Length..(Magic.Length + SaltSize)];
        using var aes = new AesGcm(DeriveKey(passphrase, salt, iterations), TagSize);
        byte[] cipher = new byte[ChunkSize];
        byte[] buffer = new byte[ChunkSize];
        byte[] tag = new byte[TagSize];
        byte[] length = new byte[sizeof(int)];
        for (long index = 0; ; index++)
        {
            int read = await encrypted.ReadAtLeastAsync(length, length.Length, throwOnEndOfStream: false, cancellationToken);
            int size = read == length.Length ? BinaryPrimitives.ReadInt32LittleEndian(length) : -1;
            if (size is < 0 or > ChunkSize
                || await encrypted.ReadAtLeastAsync(cipher.AsMemory(0, size), size, false, cancellationToken) < size
                || await encrypted.ReadAtLeastAsync(tag, TagSize, false, cancellationToken) < TagSize)
            {
                throw new CryptographicException("Archive de sauvegarde tronquee.");
            }

            bool last = size < ChunkSize;
            aes.Decrypt(Nonce(index), cipher.AsSpan(0, size), tag, buffer.AsSpan(0, size), AssociatedData(index, last));
            await plain.WriteAsync(buffer.AsMemory(0, size), cancellationToken);
            if (last)
            {
                return;
            }
        }
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>Nonce du bloc : son rang, unique pour la cle de l'archive.</summary>
    private static byte[] Nonce(long index)
    {
        byte[] nonce = new byte[NonceSize];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(NonceSize - sizeof(long)), index);
        return nonce;
    }

    /// <summary>Donnees authentifiees du bloc : son rang et la marque du dernier bloc.</summary>
    private static byte[] AssociatedData(long index, bool last)
    {
        byte[] data = new byte[sizeof(long) + 1];
        BinaryPrimitives.WriteInt64BigEndian(data, index);
        data[sizeof(long)] = last ? (byte)1 : (byte)0;
        return data;
    }
}
