using System.Security.Cryptography;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Streams an uploaded image to its final location without ever buffering it
/// whole: the bytes flow from the request to disk in <c>BlockSize</c> chunks
/// while a SHA-256 is computed incrementally, and a payload above the limit
/// is discarded as soon as the limit is crossed.
/// The file goes through a <c>.tmp</c> sibling that is renamed into place only
/// once complete.
/// </summary>
public static class PatientImageWriter
{
    private const int BlockSize = 81920;
    private const string TemporarySuffix = ".tmp";

    public static async Task<(ImageWriteStatus Status, ImageWriteOutcome? Outcome)> WriteAsync(
        Stream source, string storageDirectory, int patientId, DateOnly capturedDate,
        Guid fileId, long maxBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Identify the format from the first bytes before creating anything on
        // disk, so a rejected payload leaves no directory or file behind.
        var head = new byte[BlockSize];
        // Reads until the buffer is full or the stream ends, so a short first read still gives
        // format detection the whole head.
        var headLength = await FillAsync(source, head, cancellationToken);
        if (headLength == 0)
        {
            return (ImageWriteStatus.Empty, null);
        }

        var format = ImagingRules.DetectFormat(head.AsSpan(0, headLength));
        if (format is null)
        {
            return (ImageWriteStatus.UnsupportedFormat, null);
        }

        // With maxBytes 50,000 and a 60,000-byte upload, the head alone exceeds the limit, so
        // nothing is created on disk.
        if (headLength > maxBytes)
        {
            return (ImageWriteStatus.TooLarge, null);
        }

        var relativePath = ImagingRules.BuildRelativePath(patientId, capturedDate, fileId, format.Value.Extension);

        var destination = Path.Combine(storageDirectory, relativePath);
        var directory = Path.GetDirectoryName(destination);
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = destination + TemporarySuffix;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        try
        {
            // Declared inside the try so the stream is closed before the catch or finally deletes
            // the temporary file.
            await using var file = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None,
                BlockSize, FileOptions.Asynchronous);

            await file.WriteAsync(head.AsMemory(0, headLength), cancellationToken);
            hash.AppendData(head.AsSpan(0, headLength));
            written = headLength;

            var buffer = new byte[BlockSize];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                written += read;
                // Checked before writing the chunk, so the temporary file never grows past
                // maxBytes: with maxBytes 100,000 a second 81,920-byte chunk makes 163,840 and
                // stops here.
                if (written > maxBytes)
                {
                    return (ImageWriteStatus.TooLarge, null);
                }

                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer.AsSpan(0, read));
            }
        }
        catch
        {
            TryDelete(temporaryPath);
            throw;
        }
        finally
        {
            // Only the early TooLarge return leaves written above maxBytes; the catch path has
            // already deleted the file.
            if (written > maxBytes)
            {
                TryDelete(temporaryPath);
            }
        }

        // Runs only after the stream is closed; overwrite replaces a file already stored at the
        // same path.
        File.Move(temporaryPath, destination, overwrite: true);

        return (ImageWriteStatus.Written, new ImageWriteOutcome(
            relativePath, format.Value.ContentType, Convert.ToHexString(hash.GetHashAndReset()), written));
    }

    private static async Task<int> FillAsync(
        Stream source, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await source.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        // The caller reports the write failure; a temp file that cannot be
        // removed now is reused on the next attempt.
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
