using System.IO;
using System.Windows.Media.Imaging;

namespace SelvoMex.App.Services.Imaging;

/// <summary>
/// Décodeur sûr des pixels stockés par le serveur (RG-M02-004) : flux mémoire, cache chargé tout de suite,
/// gel de l'objet pour qu'il traverse les threads. Un fichier corrompu, un format non pris en charge ou un
/// décodage refusé rendent <c>null</c> au lieu de lever : l'erreur ne doit pas provoquer d'exception non gérée.
/// </summary>
public static class ImageDecoder
{
    public static BitmapSource? TryDecode(byte[]? content, int decodePixelWidth = 0)
    {
        // Null or empty content returns null without attempting a decode.
        if (content is null || content.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(content);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // Cache.OnLoad : le flux peut être fermé dès que le bitmap est chargé (RG-M02-004).
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Zero or a negative width decodes at full size.
            if (decodePixelWidth > 0)
            {
                // Aperçu réduit : une image d'ordonnance peut peser un méga-octet.
                bitmap.DecodePixelWidth = decodePixelWidth;
            }

            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Frozen so the bitmap is read-only and usable from any thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Taille native de l'image en pixels : le navigateur tient la file d'une séance sur des clichés bruts
    /// (RG-M02-004), qui peuvent peser plusieurs méga-octets. <c>BitmapFrame.Create</c> avec
    /// <c>DelayCreation</c> reporte la création de l'image ; le flux est fermé par le <c>using</c> avant
    /// de sortir. <c>null</c> si les octets ne se lisent pas.
    /// </summary>
    public static (double Width, double Height)? TryReadSize(byte[]? content)
    {
        if (content is null || content.Length == 0)
        {
            return null;
        }

        try
        {
            using var stream = new MemoryStream(content);
            // The size is read inside the using, while the stream is still open.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (FileFormatException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
