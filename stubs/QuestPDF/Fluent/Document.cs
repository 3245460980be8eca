// Stand-in for QuestPDF (not served by the package registry), written for the callers in
// 006_SelvoMexPrinting: Document.Create and GeneratePdf. Each page's content is split into
// fragments and flowed onto as many pages as it needs (header and footer on every page,
// table headers repeated), then drawn through PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

/// <summary>Document composé, prêt à produire son PDF.</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>Met en page et renvoie le PDF.</summary>
    public byte[] GeneratePdf()
    {
        RenderContext.EnsureFonts();
        using var pdf = new PdfDocument();
        using var context = new RenderContext();
        foreach (var page in _pages) Render(page, pdf, context);
        using var stream = new MemoryStream();
        pdf.Save(stream);
        return stream.ToArray();
    }

    private static void Render(PageDescriptor page, PdfDocument pdf, RenderContext c)
    {
        var root = TextStyle.Default.FontFamily("DejaVu Sans").FontSize(12).FontColor(new Color(0, 0, 0));
        var style = page.TextStyle.Over(root);
        foreach (var slot in new[] { page.HeaderSlot, page.ContentSlot, page.FooterSlot }) slot.Prepare(style, page.RightToLeft);

        float m = page.MarginPt, width = page.PageSize.Width - 2 * m;
        (c.PageNumber, c.TotalPages) = (0, 0);
        var headerHeight = page.HeaderSlot.Measure(c, width).H;
        var footerHeight = page.FooterSlot.Measure(c, width).H;
        var area = new XRect(m, m + headerHeight, width, page.PageSize.Height - 2 * m - headerHeight - footerHeight);
        var pages = Paginate(page.ContentSlot.Split(c, width).ToList(), (float)area.Height);

        for (var i = 0; i < pages.Count; i++)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            (c.Graphics, c.PageNumber, c.TotalPages) = (graphics, i + 1, pages.Count);
            graphics.DrawRectangle(new XSolidBrush(RenderContext.ToX(page.Background)), 0, 0,
                page.PageSize.Width, page.PageSize.Height);
            page.HeaderSlot.Draw(c, m, m, width, headerHeight);
            foreach (var overlay in pages[i].SelectMany(p => p.Frag.Overlays ?? []).Distinct()) overlay(c, area);
            foreach (var (frag, y) in pages[i]) frag.Draw(c, m, (float)area.Y + y);
            page.FooterSlot.Draw(c, m, page.PageSize.Height - m - footerHeight, width, footerHeight);
            c.Graphics = null;
        }
    }

    /// <summary>Répartit les fragments sur des pages de hauteur <paramref name="height"/>.</summary>
    private static List<List<(Frag Frag, float Y)>> Paginate(List<Frag> frags, float height)
    {
        var pages = new List<List<(Frag, float)>> { new() };
        float y = 0;
        for (var i = 0; i < frags.Count; i++)
        {
            var frag = frags[i];
            var next = frag.KeepWithNext && i + 1 < frags.Count ? frags[i + 1].SpaceBefore + frags[i + 1].Height : 0;
            var space = pages[^1].Count > 0 ? frag.SpaceBefore : 0;
            // A fragment taller than the page area is still put on an empty page and runs past its
            // bottom; QuestPDF instead stops with a layout exception when content can never fit.
            if (pages[^1].Count > 0 && y + space + frag.Height + next > height)
            {
                pages.Add([]);
                (y, space) = (0, 0);
                if (frag.Header is { } header)
                {
                    pages[^1].Add((header, 0));
                    y = header.Height;
                }
            }

            y += space;
            pages[^1].Add((frag, y));
            y += frag.Height;
        }

        return pages;
    }
}
