using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Printing.Documents;

namespace SelvoMex.App.Services.Printing;

/// <summary>
/// Rend une charge utile de document en mémoire : le PDF de <see cref="DocumentPdfRenderer"/> pour
/// l'impression et l'export, et ce même PDF pixellisé page par page (PDFium) pour l'aperçu, qui
/// montre ainsi exactement ce qui sera imprimé. Rien n'est écrit sur le disque.
/// </summary>
public sealed class DocumentPreviewRenderer : IDocumentPreviewRenderer
{
    // Aperçu à 144 points par pouce : deux fois l'échelle du PDF (72 points par pouce).
    private const double PreviewScale = 2.0;
    private const double PreviewDpi = 72 * PreviewScale;
    private const int BytesPerPixel = 4;

    /// <inheritdoc />
    public IReadOnlyList<BitmapSource> RenderPages(DocumentPayloadDto payload, byte[]? logo)
    {
        var pdf = RenderPdf(payload, logo);
        using var document = DocLib.Instance.GetDocReader(pdf, new PageDimensions(PreviewScale));
        var pages = new List<BitmapSource>(document.GetPageCount());
        for (var index = 0; index < document.GetPageCount(); index++)
        {
            using var page = document.GetPageReader(index);
            var width = page.GetPageWidth();
            var height = page.GetPageHeight();
            var pixels = page.GetImage();
            FlattenOnWhite(pixels);
            var bitmap = BitmapSource.Create(width, height, PreviewDpi, PreviewDpi, PixelFormats.Bgra32, null,
                pixels, width * BytesPerPixel);
            bitmap.Freeze();
            pages.Add(bitmap);
        }

        return pages;
    }

    /// <inheritdoc />
    public byte[] RenderPdf(DocumentPayloadDto payload, byte[]? logo)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return DocumentPdfRenderer.Render(payload, logo);
    }

    // PDFium laisse transparent le fond de la page : il devient blanc, comme le papier.
    private static void FlattenOnWhite(byte[] pixels)
    {
        for (var i = 0; i < pixels.Length; i += BytesPerPixel)
        {
            var alpha = pixels[i + 3];
            if (alpha == byte.MaxValue)
            {
                continue;
            }

            for (var channel = 0; channel < 3; channel++)
            {
                pixels[i + channel] = (byte)((pixels[i + channel] * alpha + byte.MaxValue * (byte.MaxValue - alpha)) / byte.MaxValue);
            }
            pixels[i + 3] = byte.MaxValue;
        }
    }
}
