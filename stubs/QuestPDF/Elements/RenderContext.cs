// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: what layout and drawing share (measuring, fonts, page numbers), and
// a PDFsharp font resolver over the machine's DejaVu TrueType files.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Contexte de mise en page : mesure du texte, polices, page courante.</summary>
internal sealed class RenderContext : IDisposable
{
    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(
        new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private readonly Dictionary<(string, float, bool), XFont> _fonts = new();

    public XGraphics? Graphics { get; set; }
    public int PageNumber { get; set; }
    public int TotalPages { get; set; }

    public XFont Font(TextStyle style)
    {
        var key = (style.Family ?? "DejaVu Sans", style.Size ?? 12f, (style.Weight ?? 400) >= 600);
        if (!_fonts.TryGetValue(key, out var font))
        {
            font = new XFont(key.Item1, key.Item2, key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                XPdfFontOptions.UnicodeDefault);
            _fonts[key] = font;
        }

        return font;
    }

    public float Width(string text, XFont font) => (float)_measure.MeasureString(text, font).Width;

    public static XColor ToX(Color color) => XColor.FromArgb(color.A, color.R, color.G, color.B);

    public static float Pt(float value, Unit unit) => unit == Unit.Millimetre ? value * 72f / 25.4f : value;

    public void Dispose() => _measure.Dispose();

    private static readonly object FontsLock = new();

    /// <summary>Installe le résolveur de polices DejaVu si aucun n'est en place.</summary>
    public static void EnsureFonts()
    {
        lock (FontsLock)
        {
            GlobalFontSettings.FontResolver ??= new DejaVuResolver();
        }
    }

    private sealed class DejaVuResolver : IFontResolver
    {
        private static readonly string Folder =
            Environment.GetEnvironmentVariable("QUESTPDF_FONT_DIR") ?? "/usr/share/fonts/truetype/dejavu";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var face = familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase) ? "DejaVuSansMono"
                : familyName.Contains("Serif", StringComparison.OrdinalIgnoreCase) ? "DejaVuSerif"
                : "DejaVuSans";
            return new FontResolverInfo(face + (isBold ? "-Bold" : string.Empty));
        }

        public byte[] GetFont(string faceName)
        {
            var path = Path.Combine(Folder, faceName + ".ttf");
            return File.Exists(path)
                ? File.ReadAllBytes(path)
                : throw new FileNotFoundException($"Police {path} absente (paquet Debian fonts-dejavu-core).", path);
        }
    }
}
