// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: an image scaled to fit its box, and a horizontal rule.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Image (PNG, JPEG, BMP) ajustée à sa boîte, proportions gardées.</summary>
internal sealed class ImageNode(byte[] data) : Node
{
    private XImage? _image;

    private XImage Image => _image ??= XImage.FromStream(new MemoryStream(data));

    public override (float W, float H) Measure(RenderContext c, float width) =>
        (width, width * Image.PixelHeight / Math.Max(1, Image.PixelWidth));

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        var scale = Math.Min(w / Math.Max(1, Image.PixelWidth), h / Math.Max(1, Image.PixelHeight));
        double iw = Image.PixelWidth * scale, ih = Image.PixelHeight * scale;
        c.Graphics!.DrawImage(Image, x + (w - iw) / 2, y + (h - ih) / 2, iw, ih);
    }
}

/// <summary>Filet horizontal sur toute la largeur.</summary>
internal sealed class LineNode(float thickness) : Node
{
    public Color Color = new(0, 0, 0);

    public override (float W, float H) Measure(RenderContext c, float width) => (width, thickness);

    public override void Draw(RenderContext c, float x, float y, float w, float h) =>
        c.Graphics!.DrawLine(new XPen(RenderContext.ToX(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
}
