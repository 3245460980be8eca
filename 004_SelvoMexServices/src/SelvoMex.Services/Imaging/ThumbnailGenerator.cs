using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Best-effort PNG thumbnail for an already stored original. A decoder or disk
/// failure yields false instead of an exception.
/// </summary>
public static class ThumbnailGenerator
{
    public static async Task<bool> TryGenerateAsync(
        string sourceFullPath, string destinationFullPath, int maxSide,
        CancellationToken cancellationToken = default)
    {
        // Only decoder and disk errors become false; cancellation and other exceptions still
        // propagate.
        try
        {
            using var image = await Image.LoadAsync(sourceFullPath, cancellationToken);
            // Max keeps the aspect ratio within a maxSide square: 4000×3000 with maxSide 256
            // becomes 256×192.
            image.Mutate(context => context.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,
                Size = new Size(maxSide, maxSide)
            }));

            var directory = Path.GetDirectoryName(destinationFullPath);
            if (directory is not null)
            {
                Directory.CreateDirectory(directory);
            }

            // Saving to a sibling and renaming keeps a half-written PNG out of the final path.
            var temporaryPath = destinationFullPath + ".tmp";
            await image.SaveAsync(temporaryPath, new PngEncoder(), cancellationToken);
            File.Move(temporaryPath, destinationFullPath, overwrite: true);
            return true;
        }
        // Decoder failures and disk errors both mean no thumbnail this time.
#pragma warning disable CA1031
        catch (Exception exception) when (exception is UnknownImageFormatException
            or InvalidImageContentException or IOException)
#pragma warning restore CA1031
        {
            return false;
        }
    }
}
