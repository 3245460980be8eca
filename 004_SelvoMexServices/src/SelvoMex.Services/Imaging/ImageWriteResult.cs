namespace SelvoMex.Services.Imaging;

/// <summary>
/// Definitive outcome of writing an attached image to disk.
/// </summary>
public sealed record ImageWriteOutcome(
    string RelativePath, string ContentType, string Sha256, long SizeBytes);
