// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: a paragraph of styled spans, wrapped at word boundaries (hard breaks
// on '\n'), aligned to the start of its reading direction; Arabic is shaped and each line is
// put in visual order (ArabicText).
using System.Globalization;
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Paragraphe de segments stylés.</summary>
internal sealed class TextNode : Node
{
    internal sealed class Span(string text, int kind = 0)
    {
        public readonly string Text = text;
        public readonly int Kind = kind; // 0 texte, 1 numéro de page, 2 nombre de pages
        public TextStyle Style = TextStyle.Default;
        public TextStyle Resolved = TextStyle.Default;
    }

    private sealed class Line
    {
        public readonly List<(string Text, XFont Font, Color? Ink, float Width)> Runs = [];
        public float Width, Height, Ascent;
    }

    public readonly List<Span> Spans = [];
    public TextStyle Default = TextStyle.Default;
    private bool _rtl;
    private (float Width, List<Line> Lines)? _cache;

    public override void Prepare(TextStyle style, bool rtl)
    {
        var block = Default.Over(style);
        foreach (var span in Spans) span.Resolved = span.Style.Over(block);
        _rtl = block.RightToLeft ?? rtl;
        _cache = null;
    }

    private static string Clean(string text) => string.Concat(text.Where(ch =>
        ch == '\n' || (ch != '\r' && CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format)));

    private string TextOf(RenderContext c, Span span) => span.Kind switch
    {
        1 => Math.Max(1, c.PageNumber).ToString(CultureInfo.InvariantCulture),
        2 => Math.Max(1, c.TotalPages).ToString(CultureInfo.InvariantCulture),
        _ => ArabicText.Shape(Clean(span.Text)),
    };

    private List<Line> Layout(RenderContext c, float width)
    {
        var cacheable = Spans.All(s => s.Kind == 0);
        if (cacheable && _cache is { } cached && cached.Width == width) return cached.Lines;

        var lines = new List<Line>();
        var line = new Line();
        XFont? lastFont = null;
        void Close()
        {
            if (line.Runs.Count > 0 && line.Runs[^1] is var last && last.Text.EndsWith(' '))
            {
                var trimmed = last.Text.TrimEnd(' ');
                var w = c.Width(trimmed, last.Font);
                line.Width += w - last.Width;
                line.Runs[^1] = (trimmed, last.Font, last.Ink, w);
            }

            if (line.Runs.Count == 0 && lastFont is not null) line.Height = (float)lastFont.GetHeight();
            lines.Add(line);
            line = new Line();
        }

        void Add(string piece, XFont font, TextStyle style)
        {
            var pieceWidth = c.Width(piece, font);
            if (line.Runs.Count > 0 && line.Width + c.Width(piece.TrimEnd(' '), font) > width + 0.01f)
            {
                Close();
                if (piece.Trim().Length == 0) return;
            }

            var factor = style.LineHeightFactor ?? 1f;
            line.Height = Math.Max(line.Height, (float)font.GetHeight() * factor);
            var ascent = (float)(font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm);
            line.Ascent = Math.Max(line.Ascent, ascent + ((float)font.GetHeight() * factor - (float)font.GetHeight()) / 2);
            if (line.Runs.Count > 0 && line.Runs[^1] is var prev && prev.Font == font && prev.Ink == style.Ink)
                line.Runs[^1] = (prev.Text + piece, font, prev.Ink, prev.Width + pieceWidth);
            else
                line.Runs.Add((piece, font, style.Ink, pieceWidth));
            line.Width += pieceWidth;
        }

        foreach (var span in Spans)
        {
            var text = TextOf(c, span);
            if (text.Length == 0) continue;
            var font = c.Font(span.Resolved);
            lastFont = font;
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                var end = i == text.Length || text[i] == '\n' || (text[i] == ' ' && (i + 1 == text.Length || text[i + 1] != ' '));
                if (!end) continue;
                var stop = i < text.Length && text[i] == ' ' ? i + 1 : i;
                if (stop > start) AddWord(text[start..stop], font, span.Resolved);
                if (i < text.Length && text[i] == '\n') Close();
                start = i < text.Length && text[i] == '\n' ? i + 1 : stop;
            }
        }

        if (line.Runs.Count > 0) Close();
        if (cacheable) _cache = (width, lines);
        return lines;

        void AddWord(string word, XFont font, TextStyle style)
        {
            // A word wider than the line is cut where it overflows.
            while (word.Length > 1 && c.Width(word.TrimEnd(' '), font) > width)
            {
                var cut = word.Length - 1;
                while (cut > 1 && c.Width(word[..cut], font) > width) cut--;
                Add(word[..cut], font, style);
                Close();
                word = word[cut..];
            }

            Add(word, font, style);
        }
    }

    public override (float W, float H) Measure(RenderContext c, float width)
    {
        var lines = Layout(c, width);
        return (lines.Select(l => l.Width).DefaultIfEmpty(0).Max(), lines.Sum(l => l.Height));
    }

    public override void Draw(RenderContext c, float x, float y, float w, float h)
    {
        foreach (var line in Layout(c, w))
        {
            // Each line sits at the start edge of its reading direction, which is the left or, for
            // right-to-left text, the right; this stub has no centred, end-aligned or justified
            // text, which QuestPDF offers through its text alignment settings.
            var left = x + (_rtl ? w - line.Width : 0);
            foreach (var run in _rtl ? Enumerable.Reverse(line.Runs) : line.Runs)
            {
                var brush = new XSolidBrush(RenderContext.ToX(run.Ink ?? new Color(0, 0, 0)));
                c.Graphics!.DrawString(ArabicText.Visual(run.Text, _rtl), run.Font, brush, left, y + line.Ascent,
                    XStringFormats.BaseLineLeft);
                left += run.Width;
            }

            y += line.Height;
        }
    }
}
